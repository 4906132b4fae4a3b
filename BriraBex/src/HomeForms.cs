namespace BriraBex;

/// <summary>
/// The home app's form folder: where its <c>.form.json</c> files live under a data folder, and how a file's
/// name reads as a navigation label.
/// </summary>
public static class HomeForms
{
    /// <summary>The form folder's name under a data folder.</summary>
    public const string DirectoryName = "forms";

    /// <summary>The extension every form file carries.</summary>
    public const string Extension = ".form.json";

    /// <summary>The extension of an animation asset beside the forms.</summary>
    public const string AssetExtension = ".anim.json";

    /// <summary>The pattern a folder's forms are listed by.</summary>
    public const string SearchPattern = "*.form.json";

    /// <summary>The pattern a folder is watched by: forms and assets alike.</summary>
    public const string WatchPattern = "*.json";

    /// <summary>The form folder inside a data folder.</summary>
    public static string PathIn(string dataDir) => Path.Combine(dataDir, DirectoryName);

    /// <summary>Create the form folder inside a data folder if it is missing, and report where it is.</summary>
    public static string EnsureFolder(string dataDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        var folder = PathIn(dataDir);
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Whether a path names a form file, in any case of the extension.</summary>
    public static bool IsForm(string? path)
        => !string.IsNullOrEmpty(path) && path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a path names an animation asset, in any case of the extension.</summary>
    public static bool IsAsset(string? path)
        => !string.IsNullOrEmpty(path) && path.EndsWith(AssetExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a change to the path should redraw the app.</summary>
    public static bool IsWatched(string? path) => IsForm(path) || IsAsset(path);

    /// <summary>The folder's forms, ordered by file name; a missing folder has none.</summary>
    public static IReadOnlyList<string> Enumerate(string? folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return [];
        }
        // The listing is sorted case-insensitively by file name, giving the same order on every
        // file system.
        return [.. Directory.EnumerateFiles(folder, SearchPattern).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>A form's label: its file name without the extension, dashes and underscores as spaces, first letter upper.</summary>
    public static string LabelFor(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var name = Path.GetFileName(path);
        if (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            // The double extension ".form.json" is removed whole in any case, so
            // "Yard-Moves.FORM.json" becomes "Yard Moves".
            name = name[..^Extension.Length];
        }
        var label = name.Replace('-', ' ').Replace('_', ' ').Trim();
        // A name of only dashes or underscores trims to nothing; the raw name is returned rather
        // than an empty label.
        if (label.Length == 0)
        {
            return name;
        }
        // Only the first letter is raised and the rest stay as written, e.g. "gate_out" becomes
        // "Gate out".
        return char.ToUpperInvariant(label[0]) + label[1..];
    }
}
