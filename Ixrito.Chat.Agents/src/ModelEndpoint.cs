using Ixrito.Chat.OpenAI;

namespace Ixrito.Chat.Agents;

/// <summary>
/// Canonical identification of an OpenAI-compatible model endpoint for worker <c>create_agent</c>:
/// exactly what is needed to build a Microsoft Agent Framework <c>ChatClient</c>.
/// </summary>
/// <remarks>
/// This record is a snake_case-neutral sibling of
/// <c>Ixrito.Chat.OpenAI.OpenAiClientOptions</c> carrying the same four fields, so no
/// shared-layer type has to claim another layer's naming convention.
/// </remarks>
/// <param name="BaseUrl">
/// Base URL of the OpenAI-compatible endpoint, for example <c>"http://127.0.0.1:11434"</c>.
/// </param>
/// <param name="ApiKey">
/// Optional bearer token for the endpoint.
/// </param>
/// <param name="PinnedCertificateSha256">
/// Optional SHA-256 pin of the server's end-entity certificate.
/// </param>
/// <param name="AllowSelfSignedCertificates">
/// Opt-in allowance for untrusted/self-signed server certificates; never the default.
/// </param>
public sealed record ModelEndpoint(
    string BaseUrl,
    string? ApiKey = null,
    string? PinnedCertificateSha256 = null,
    bool AllowSelfSignedCertificates = false)
{
    /// <summary>
    /// Converts this canonical endpoint identification into the shared-layer transport options.
    /// </summary>
    /// <returns>
    /// Transport options carrying exactly this record's four fields under their options names
    /// (<c>BaseUrl</c>, <c>ApiKey</c>, <c>PinnedCertificateSha256</c>,
    /// <c>AllowSelfSignedCertificates</c>).
    /// </returns>
    public OpenAiClientOptions ToClientOptions()
    {
        // Copies the four fields one-to-one with no validation or normalization, so an empty or
        // malformed BaseUrl passes through unchanged. A field added to either type must be mapped
        // here and in From, or a round trip drops it.
        return new OpenAiClientOptions
        {
            BaseUrl = BaseUrl,
            ApiKey = ApiKey,
            PinnedCertificateSha256 = PinnedCertificateSha256,
            AllowSelfSignedCertificates = AllowSelfSignedCertificates
        };
    }

    /// <summary>
    /// Derives the canonical model-endpoint identification carried by transport options.
    /// </summary>
    /// <param name="options">The options to derive the endpoint identification from.</param>
    /// <returns>
    /// An equivalent <see cref="ModelEndpoint"/> carrying the same four fields.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="options"/> is <see langword="null"/>.</exception>
    public static ModelEndpoint From(OpenAiClientOptions options)
    {
        // Fails before any property is read, so a null reports the options parameter by name.
        ArgumentNullException.ThrowIfNull(options);

        // Arguments bind by position, and ApiKey and PinnedCertificateSha256 are both nullable
        // strings, so swapping them would still compile while sending the key as a pin.
        return new ModelEndpoint(
            options.BaseUrl,
            options.ApiKey,
            options.PinnedCertificateSha256,
            options.AllowSelfSignedCertificates);
    }
}
