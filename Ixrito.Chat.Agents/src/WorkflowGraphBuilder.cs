using Ixrito.Workflows;
using Ixrito.Chat;

namespace Ixrito.Chat.Agents;

/// <summary>What a Workflow Template needs at build time: the Agents to spawn, the tools they get, the
/// model, and the member-progress sink.</summary>
public sealed record WorkflowBuildContext(
    IWorkflowAgentFactory Agents,
    IReadOnlyList<AgentTool> Tools,
    string Model = "",
    Func<ChatDelta, ValueTask>? Narrate = null);

/// <summary>A Workflow Template body that names no runnable graph.</summary>
public sealed class WorkflowBuildException(string message, Exception? inner = null)
    : Exception(message, inner);
