namespace Ixrito.Chat;

/// <summary>
/// One activity row for the chat UI. The assistant's work is rendered as a
/// live activity feed: a row per tool call with what it did, its phase, and
/// any produced image inline.
/// </summary>
public sealed record ChatToolEvent(string Name, string Detail, ChatToolPhase Phase, byte[]? ImagePng = null);
