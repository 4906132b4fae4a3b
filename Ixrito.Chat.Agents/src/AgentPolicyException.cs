namespace Ixrito.Chat.Agents;

/// <summary>
/// An agent was asked for against the chat's policy — a tool-bearing agent on an endpoint that is
/// not a local model server. The message says what was refused and why.
/// </summary>
public sealed class AgentPolicyException(string message) : InvalidOperationException(message);
