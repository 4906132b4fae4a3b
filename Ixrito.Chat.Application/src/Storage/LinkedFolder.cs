namespace Ixrito.Chat.Storage;

/// <summary>A capability handle to a project folder middleware will serve
/// over the workspace FS tunnel. Write defaults false (read-only access).</summary>
public sealed record LinkedFolder(string Path, bool Write = false)
{
    /// <summary>A folder not yet pointed anywhere, for an initializer to fill in.</summary>
    public LinkedFolder() : this("") { }

    /// <summary>What a folder is called in a list: its last segment, or the path itself when it has none.</summary>
    public static string DisplayName(string path)
    {
        var trimmed = System.IO.Path.TrimEndingDirectorySeparator(path ?? "");
        var name = System.IO.Path.GetFileName(trimmed);
        return name.Length > 0 ? name : trimmed;
    }
}
