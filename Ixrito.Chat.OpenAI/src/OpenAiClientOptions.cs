using System;

namespace Ixrito.Chat.OpenAI;

//Endpoint, API key, certificate-pinning and timeout configuration for the OpenAI-compatible provider.
//PinnedCertificateSha256 and AllowSelfSignedCertificates configure how the server certificate is validated.
public sealed class OpenAiClientOptions
{
    public string BaseUrl { get; set; } = "https://10.99.99.1:8000/v1";
    public string? ApiKey { get; set; }
    public string? PinnedCertificateSha256 { get; set; }
    public bool AllowSelfSignedCertificates { get; set; }
    /// <summary>
    /// Defaults to 60 seconds of silence before the stream counts as quiet.
    /// </summary>
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Defaults to 3 seconds, far shorter than the idle timeout.
    /// </summary>
    public TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromSeconds(3);
}
