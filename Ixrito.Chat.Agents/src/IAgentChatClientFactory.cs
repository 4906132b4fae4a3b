using Microsoft.Extensions.AI;

namespace Ixrito.Chat.Agents;

// Builds the right Microsoft.Extensions.AI IChatClient for an endpoint and model.
public interface IAgentChatClientFactory
{
    /// <summary>
    /// The returned client is built only from the endpoint and model name given here.
    /// </summary>
    IChatClient Create(ModelEndpoint endpoint, string model);
}
