using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// Builds the IModelClient for an account. Injected, exactly like the store that
/// supplies its key: the send, the dictation rewrite and the probe all take an account
/// (or its url/key) and get a client that already knows where it may steer.
/// </summary>
public interface IModelClientFactory
{
    /// <summary>
    /// <paramref name="apiKey"/> is the key already resolved for the account.
    /// </summary>
    IModelClient Create(ProviderAccount account, string apiKey);
}

/// <summary>
/// Probes a URL + key exactly as typed, without saving it.
/// </summary>
public interface IModelProbe
{
    /// <summary>
    /// Nothing is saved, so an unsaved draft account can be tested first.
    /// </summary>
    Task<IReadOnlyList<string>> ListModelsAsync(
        string accountId, string url, string apiKey, CancellationToken ct);
}
