using System.ClientModel;
using Microsoft.Extensions.AI;
using OpenAI;

namespace Ixrito.Chat.Agents;
using Ixrito.Chat.OpenAI;

/// <summary>
/// The agent loop's <see cref="IAgentChatClientFactory"/>: an OpenAI-wire
/// <see cref="IChatClient"/> per endpoint, the same HTTP stack <see cref="Ixrito.Chat.OpenAI.OpenAiChatClient"/>
/// uses — so a project's TLS acceptance and base URL apply to the agent loop unchanged.
/// </summary>
public sealed class OpenAiAgentChatClients : IAgentChatClientFactory
{
    /// <summary>
    /// One shared instance; the factory holds no state, so every endpoint is handled by the same
    /// object.
    /// </summary>
    public static readonly OpenAiAgentChatClients Instance = new();

    private OpenAiAgentChatClients() { }

    public IChatClient Create(ModelEndpoint endpoint, string model)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Options are captured once and read inside the certificate callback on every TLS
        // handshake.
        var options = endpoint.ToClientOptions();
        var http = new HttpClient(new HttpClientHandler
        {
            // Same acceptance rule as the direct client.
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                OpenAiChatClient.ValidateCertificate(options, cert, errors == System.Net.Security.SslPolicyErrors.None),
        });
        // An endpoint without a key still needs a non-null credential, so a placeholder key is
        // sent.
        var client = new OpenAIClient(
            new ApiKeyCredential(endpoint.ApiKey ?? "sk-nokey"),
            new OpenAIClientOptions
            {
                Endpoint = new Uri(endpoint.BaseUrl),
                Transport = new System.ClientModel.Primitives.HttpClientPipelineTransport(http),
            });
        // The new HttpClient and handler belong to the returned client and are not disposed here.
        return client.GetChatClient(model).AsIChatClient();
    }
}
