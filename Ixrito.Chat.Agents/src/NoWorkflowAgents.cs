using Ixrito.Chat.Agents;
using Ixrito.Workflows;
using Microsoft.Agents.AI.Workflows;

namespace Ixrito.Chat.Agents;

/// <summary>
/// The agent factory for a build with no model server — asking for an agent fails with a
/// message that says so, rather than loading a provider nobody called for.
/// </summary>
public sealed class NoWorkflowAgents : IWorkflowAgentFactory
{
    public static readonly NoWorkflowAgents Instance = new();
    private NoWorkflowAgents() { }

    /// <summary>
    /// The throw happens when CreateAsync is called, not when the returned ValueTask is awaited.
    /// </summary>
    public ValueTask<Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>>> CreateAsync(
        string agentId, CancellationToken cancellationToken = default) =>
        throw new WorkflowBuildException(
            "This build has no model server configured, so agent steps cannot run.");
}
