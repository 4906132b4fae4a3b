namespace Ixrito.Chat;

/// <summary>
/// Records compare Resources and Scripts by reference, so equal list contents in separate instances
/// make entries unequal. SourceLabel trims a trailing separator first, so "/a/user/foo/" reads
/// "user".
/// </summary>
public sealed record SkillEntry(
    string Name,
    string Description,
    SkillSource Source,
    string FolderPath,
    IReadOnlyList<string> Resources,
    IReadOnlyList<string> Scripts,
    bool ReadOnly)
{
    /// <summary>
    /// Short human label for the source. Built-in skills read "Built-in"; user skills show
    /// the name of the directory that holds their skill folder.
    /// </summary>
    public string SourceLabel => Source == SkillSource.BuiltIn
        ? "Built-in"
        : Path.GetFileName(Path.GetDirectoryName(FolderPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? string.Empty);

    /// <summary>
    /// True if the skill lists at least one script file.
    /// </summary>
    public bool HasScripts => Scripts.Count > 0;
}

public sealed record SkillIssue(string FolderPath, SkillIssueKind Kind, string Message);

public sealed record SkillScanResult(IReadOnlyList<SkillEntry> Skills, IReadOnlyList<SkillIssue> Issues);
