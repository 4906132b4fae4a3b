namespace Ixrito.Chat.Agents;

// Plugin/flow point for workflow agents: given an agent id, returns a function
// that streams the workflow's output as ChatDeltas.
public interface IWorkflowAgentFactory
{
    /// <summary>
    /// The agent is built asynchronously once per call; the returned function can then stream many
    /// requests.
    /// </summary>
    ValueTask<Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>>>
        CreateAsync(string agentId, CancellationToken cancellationToken = default);
}
