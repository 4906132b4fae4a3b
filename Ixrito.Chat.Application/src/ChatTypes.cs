/*
 * Immutable chat message records, where images travel as raw bytes plus MIME type.
 */
namespace Ixrito.Chat;

public sealed record ChatImage(byte[] Data, string MimeType);

public sealed record ChatMessage(ChatRole Role, string Text, IReadOnlyList<ChatImage>? Images = null);
