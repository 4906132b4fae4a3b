namespace Ixrito.Chat;

/// <summary>
/// Picks a file to attach and hands it to a chat pane: an image travels as an image, any other
/// file as its text.
/// </summary>
public static class AttachmentPicker
{
    /// <summary>A picked file, read when it was picked.</summary>
    public sealed record Picked(string Path, string Name, byte[] Bytes, string MimeType)
    {
        public bool IsImage => MimeType.StartsWith("image/", StringComparison.Ordinal);
    }

    /// <summary>Asks for a file; null when there is no file dialog, the dialog was cancelled, or the file cannot be read.</summary>
    public static Picked? Pick(IFileDialogService? dialogs)
    {
        var path = dialogs?.OpenFile("Attach a file");
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            return new Picked(path, System.IO.Path.GetFileName(path), File.ReadAllBytes(path), MimeTypeOf(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Attaches <paramref name="picked"/> to the pane's next message.</summary>
    public static void DeliverTo(ChatPanel pane, Picked picked)
    {
        if (picked.IsImage) pane.Attach(new ChatImage(picked.Bytes, picked.MimeType));
        else pane.Attach(picked.Name, System.Text.Encoding.UTF8.GetString(picked.Bytes));
    }

    private static string MimeTypeOf(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".json" => "application/json",
        _ => "text/plain",
    };
}
