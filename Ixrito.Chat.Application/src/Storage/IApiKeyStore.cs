using Ixrito.Chat.Application;

namespace Ixrito.Chat.Storage;

/// <summary>
/// Keeps the API key of each provider account, apart from the settings document.
/// </summary>
public interface IApiKeyStore
{
    /// <summary>
    /// The key lives outside the settings document, so an export never carries it.
    /// </summary>
    string Load(string accountId);
    void Save(string accountId, string apiKey);
    void Delete(string accountId);
}
