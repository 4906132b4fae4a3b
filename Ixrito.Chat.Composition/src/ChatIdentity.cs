namespace Ixrito.Chat.Composition;

/// <summary>How an agent is named on screen.</summary>
internal static class ChatIdentity
{
    /// <summary>The name as shown: trimmed; null when there is none to show.</summary>
    public static string? ResolveName(string? name) =>
        string.IsNullOrWhiteSpace(name) ? null : name.Trim();
}
