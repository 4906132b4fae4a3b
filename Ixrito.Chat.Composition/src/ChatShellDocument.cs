using System.Text.Json;
using Ixrito.Markup;

namespace Ixrito.Chat.Composition;

/// <summary>The chat's authored shell document — the one overlay that is actually on the model,
/// and the contract every shell that speaks chat satisfies.</summary>
/// <remarks>
/// Lives in Composition rather than Views: the sample's windows render it (their assets carry
/// the file), but the window-less devices below it must name what they host by name, and the
/// name has to be a type they can compile against.
/// </remarks>
public static class ChatShellDocument
{
    /// <summary>The document's file name.</summary>
    public const string FileName = "chat.shell.json";

    /// <summary>Beneath BaseDirectory in every consumer.</summary>
    public static readonly string RelativePath = Path.Combine("chat", FileName);

    /// <summary>The parsed description the loader builds from — or null with a note: an adjusting
    /// (or staged-mid-copy) shell must not strand the app, whose code shell stands regardless.
    /// This is staleness, not immutability: on a remote device it is the shell as of install.</summary>
    public static ShellDescription? TryDescribe(out string? note)
    {
        // RelativePath, not the bare name: the file lives under chat/ and this is its one reader.
        var path = Path.Combine(AppContext.BaseDirectory, RelativePath);
        // A missing file is the normal case for consumers that ship no authored shell, so it
        // returns no note.
        if (!File.Exists(path))
        {
            note = null;
            return null;
        }

        try
        {
            // Cleared before parsing so a successful load reports no note.
            note = null;
            return ShellDescribe.From(ShellJson.Deserialize(File.ReadAllText(path)));
        }
        catch (Exception ex) when (ex is IOException or MarkupException or JsonException)
        {
            // The note carries the exception message so the reason the authored shell was skipped
            // can be shown.
            note = $"{FileName} did not load ({ex.Message}) — the code shell stands.";
            return null;
        }
    }
}
