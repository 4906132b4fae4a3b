/*
 * Immutable value record carrying a chat session's id, title and optional project.
 */
namespace Ixrito.Chat;

/// <summary>
/// ProjectId defaults to null; equality compares all three values.
/// </summary>
public sealed record ChatSessionSummary(string Id, string Title, string? ProjectId = null);
