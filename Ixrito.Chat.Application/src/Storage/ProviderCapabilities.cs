namespace Ixrito.Chat.Storage;

/// <summary>
/// What an LLM backend can and can't do — the seam that keeps Ixrito
/// agnostic. Any OpenAI-compatible endpoint (Ollama, vLLM, LM Studio,
/// llama.cpp, a hosted API) is just a different (BaseUrl, model, capability
/// set); agent / tool / image features light up only when the provider
/// reports the capability. Whether the *local* tool registry passes tools
/// along is a separate, independent knob — this flag is what the endpoint
/// itself supports.
/// </summary>
public sealed record ProviderCapabilities(
    bool AgentMode = false,
    bool Tools = false,
    bool InlineImages = false,
    bool ImageAttach = false,
    bool ModelEnumeration = false,
    bool Streaming = false)
{
    /// <summary>Local endpoints that implement the full OpenAI superset (vLLM,
    /// Ollama, Spark): native tools, multimodal chat.</summary>
    public static ProviderCapabilities Local { get; } = new(
        AgentMode: true, Tools: true, InlineImages: true, ImageAttach: true);

    /// <summary>A text-only, no-tools endpoint; the conservative default.</summary>
    public static ProviderCapabilities Conservative { get; } = new();
}
