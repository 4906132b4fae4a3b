namespace Ixrito.Chat.Storage;

/// <summary>An inlined project document: content is embedded as base64,
/// limited to <see cref="MaxBytes"/> raw bytes.</summary>
public sealed record ProjectDocument(string Name, string Base64, DateTime AddedUtc)
{
    /// <summary>
    /// Limits raw bytes, not base64 text: exactly 1,048,576 bytes is accepted and encodes to
    /// 1,398,104 characters.
    /// </summary>
    public const int MaxBytes = 1024 * 1024;

    /// <summary>Inline a document from raw file bytes; null when too large.</summary>
    public static ProjectDocument? FromFile(string name, byte[] bytes, DateTime nowUtc) =>
        bytes.Length <= MaxBytes
            ? new ProjectDocument(name, Convert.ToBase64String(bytes), nowUtc)
            : null;

    public byte[] Bytes() => Convert.FromBase64String(Base64);
}
