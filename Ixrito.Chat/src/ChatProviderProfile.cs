namespace Ixrito.Chat;

/// <summary>How a provider is reached.</summary>
public enum ChatProviderKind
{
    /// <summary>An OpenAI-compatible HTTP endpoint.</summary>
    Http,
}

/// <summary>A provider as the settings form has it typed, before it is saved: what a connection test probes.</summary>
public sealed class ChatProviderProfile
{
    public ChatProviderKind Kind { get; init; }

    /// <summary>The endpoint's base URL; null when none is typed.</summary>
    public Uri? BaseUrl { get; init; }

    /// <summary>The key typed for it; null when none.</summary>
    public string? ApiKey { get; init; }
}
