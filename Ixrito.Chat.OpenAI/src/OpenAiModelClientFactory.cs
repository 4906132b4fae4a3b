using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.OpenAI;

/// <summary>
/// Builds the <see cref="OpenAiChatClient"/> for an account: its base URL, the key already
/// resolved for it when the account sends one, and — for the built-in Spark account at its own
/// address — Spark's pinned certificate.
/// </summary>
public sealed class OpenAiModelClientFactory : IModelClientFactory
{
    public IModelClient Create(ProviderAccount account, string apiKey)
    {
        ArgumentNullException.ThrowIfNull(account);
        var options = new OpenAiClientOptions
        {
            BaseUrl = account.BaseUrl.TrimEnd('/'),
            ApiKey = account.RequiresApiKey && !string.IsNullOrEmpty(apiKey) ? apiKey : null,
        };
        // Only the default address carries the pin, as Spark.Options builds it; an endpoint moved
        // elsewhere is checked against the system's trust store.
        if (account.Id == ProviderAccount.SparkId && options.BaseUrl == Spark.DefaultBaseUrl)
            options.PinnedCertificateSha256 = Spark.CertificateSha256;
        return new OpenAiChatClient(options, null);
    }
}
