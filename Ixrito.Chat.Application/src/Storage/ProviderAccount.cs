namespace Ixrito.Chat.Storage;

/// <summary>
/// One OpenAI-compatible LLM backend — a local or cloud endpoint Ixrito
/// talks to over /v1/chat/completions. Backend-agnostic by construction: the
/// base URL, optional key, and capability set are the whole contract, so
/// swapping Ollama / vLLM / a hosted API is data, not code.
/// </summary>
/// <param name="Id">Stable account key (for example "spark").</param>
/// <param name="DisplayName">Human label shown in chat.</param>
/// <param name="BaseUrl">OpenAI-compatible root, ex http://localhost:11434/v1.</param>
/// <param name="Capabilities">What this endpoint supports.</param>
/// <param name="RequiresApiKey">Whether chat requests send a bearer API key.</param>
public sealed record ProviderAccount(
    string Id,
    string DisplayName,
    string BaseUrl,
    ProviderCapabilities Capabilities,
    bool RequiresApiKey = true,
    bool AgentModeUserTouched = false)
{
    /// <summary>
    /// The Id that Spark(baseUrl) always assigns, so every account built by that factory shares
    /// this key. That factory also overrides the RequiresApiKey default of true with false and uses
    /// the Local capability set.
    /// </summary>
    public const string SparkId = "spark";

    /// <summary>A local, keyless, fully-capable endpoint (Ollama / vLLM /
    /// llama.cpp / Spark).</summary>
    public static ProviderAccount Spark(string baseUrl) =>
        new(SparkId, "Spark (local)", baseUrl, ProviderCapabilities.Local, RequiresApiKey: false);
}
