using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The drayage module's shell document beside its content
/// directory.
/// </summary>
public static class DrayageShellDocument
{
    /// <summary>File name beside other drayage content documents.</summary>
    public const string FileName = "drayage.shell.json";

    /// <summary>
    /// Describes the drayage shell document from its content file. Null
    /// when the file is missing or does not load — the code shell stands.
    /// </summary>
    public static ShellDescription? TryDescribe(out string? note)
    {
        string path = DrayageContent.PathOf(FileName);
        // A missing file is not a failure: the result is null and there is no note.
        if (!File.Exists(path)) { note = null; return null; }
        try
        {
            note = null;
            return ShellDescribe.From(ShellJson.Deserialize(File.ReadAllText(path)));
        }
        catch (Exception e) when (e is IOException or MarkupException or System.Text.Json.JsonException)
        {
            // The note is for the caller to show. The method returns null, so the code shell is
            // used.
            note = $"{FileName} did not load ({e.Message}) — the code shell stands.";
            return null;
        }
    }
}
