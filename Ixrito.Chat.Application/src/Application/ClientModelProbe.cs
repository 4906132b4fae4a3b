/*
 * Lists an endpoint's models by wrapping its URL in a temporary conservative account record,
 * building a client from it, and asking that client.
 */
using Ixrito.Chat.Storage;


namespace Ixrito.Chat.Application;

/// <summary>
/// <see cref="IModelProbe"/> on a model client built for the endpoint from a conservative account record.
/// </summary>
public sealed class ClientModelProbe : IModelProbe
{
    private readonly IModelClientFactory _clients;

    public ClientModelProbe(IModelClientFactory clients)
    {
        _clients = clients;
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(
        string accountId,
        string url,
        string? apiKey,
        CancellationToken ct)
    {
        // With no factory supplied, returns an empty list instead of throwing.
        if (_clients is null)
        {
            return [];
        }

        ProviderAccount account = new(
            accountId,
            accountId,
            url,
            ProviderCapabilities.Conservative,
            true);

        using IModelClient client = _clients.Create(account, apiKey);
        // The client is disposed only after the awaited listing completes.
        return await client.ListModelsAsync(ct).ConfigureAwait(false);
    }
}
