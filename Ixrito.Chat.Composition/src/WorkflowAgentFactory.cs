using Ixrito.Chat.Agents;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Composition;

/// <summary>
/// The workflow runtime's agent lookup, given the same answers an agent run gets, because
/// a workflow is that same conversation with extra rounds rather than something with its
/// own idea of how to ask for tools or which model to send.
/// </summary>
public sealed class WorkflowAgentFactory(
    ModelEndpoint endpoint,
    Func<string, ChatAgentData?> lookup,
    Func<ChatAgentData, AgentTool[]> tools,
    Func<string> model,
    IAgentChatClientFactory? clients = null) : IWorkflowAgentFactory
{
    public ValueTask<Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>>> CreateAsync(
        string agentId, CancellationToken cancellationToken = default)
    {
        // A missing agent fails the build with a message the user can act on, instead of a null
        // error later.
        var agent = lookup(agentId) ?? throw new WorkflowBuildException(
            $"This workflow uses the agent '{agentId}', which no longer exists. Open it on the Workflows page and pick an agent for that step.");
        // The explicit model is sent as sent, never silently rewritten to whatever the
        // catalogue lists under that name.
        var modelId = string.IsNullOrWhiteSpace(agent.Model) ? model() : agent.Model;
        // Builds synchronously; the ValueTask only satisfies the interface.
        return ValueTask.FromResult<Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>>>(
            AgentChat.Create(endpoint, modelId, tools(agent), agent.Instructions, clients: clients).StreamAsync);
    }
}
