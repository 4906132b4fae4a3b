namespace Ixrito.Chat;

/// <summary>
/// Reads the skills under skill roots: every folder up to two levels below a root that holds a
/// <c>SKILL.md</c>. The name and description come from the file's frontmatter; the folder's other
/// files are its resources, the ones under <c>scripts/</c> its scripts. A folder without a name is
/// reported invalid, and a name already found under an earlier root is reported shadowed.
/// </summary>
public static class SkillCatalog
{
    public static SkillScanResult Scan(IEnumerable<string?> roots)
    {
        var skills = new List<SkillEntry>();
        var issues = new List<SkillIssue>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            foreach (var folder in SkillFolders(root))
            {
                var (name, description) = SkillFiles.ReadFrontmatter(Path.Combine(folder, SkillFiles.FileName));
                if (name.Length == 0)
                {
                    issues.Add(new SkillIssue(folder, SkillIssueKind.Invalid, "SKILL.md has no name in its frontmatter."));
                    continue;
                }
                if (!seen.Add(name))
                {
                    issues.Add(new SkillIssue(folder, SkillIssueKind.Shadowed, $"'{name}' is already defined by an earlier skills folder."));
                    continue;
                }
                var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))
                    .Where(f => f != SkillFiles.FileName)
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .ToList();
                skills.Add(new SkillEntry(name, description, SkillSource.Folder, folder,
                    files.Where(f => !f.StartsWith("scripts/", StringComparison.Ordinal)).ToList(),
                    files.Where(f => f.StartsWith("scripts/", StringComparison.Ordinal)).ToList(),
                    ReadOnly: false));
            }
        }
        return new SkillScanResult(skills, issues);
    }

    /// <summary>The folders at most two levels below <paramref name="root"/> that hold a SKILL.md, in name order.</summary>
    private static IEnumerable<string> SkillFolders(string root)
    {
        var found = new List<string>();
        foreach (var first in SafeDirectories(root))
        {
            if (File.Exists(Path.Combine(first, SkillFiles.FileName))) { found.Add(first); continue; }
            found.AddRange(SafeDirectories(first).Where(second => File.Exists(Path.Combine(second, SkillFiles.FileName))));
        }
        return found.OrderBy(f => f, StringComparer.Ordinal);
    }

    private static IEnumerable<string> SafeDirectories(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}

/// <summary>Where skills live on disk and how their SKILL.md reads and writes.</summary>
public static class SkillFiles
{
    public const string FileName = "SKILL.md";

    /// <summary>A project folder's own skills root.</summary>
    public static string ProjectRoot(string projectFolder) => Path.Combine(projectFolder, "skills");

    /// <summary>The name and description in a SKILL.md's frontmatter; empty strings when absent or unreadable.</summary>
    public static (string Name, string Description) ReadFrontmatter(string skillFile)
    {
        string text;
        try { text = File.ReadAllText(skillFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ("", ""); }
        var lines = text.Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != "---") return ("", "");
        string name = "", description = "";
        for (int i = 1; i < lines.Length && lines[i].Trim() != "---"; i++)
        {
            var colon = lines[i].IndexOf(':');
            if (colon <= 0) continue;
            var key = lines[i][..colon].Trim();
            var value = lines[i][(colon + 1)..].Trim().Trim('"');
            if (key == "name") name = value;
            else if (key == "description") description = value;
        }
        return (name, description);
    }

    /// <summary>The SKILL.md text for a draft: frontmatter, then the body.</summary>
    public static string Compose(SkillDraft draft)
    {
        var front = new List<string> { "---", $"name: {draft.Name}", $"description: {draft.Description}" };
        if (draft.License.Length > 0) front.Add($"license: {draft.License}");
        if (draft.Compatibility.Length > 0) front.Add($"compatibility: {draft.Compatibility}");
        front.Add("---");
        return string.Join("\n", front) + "\n\n" + draft.Body.TrimEnd() + "\n";
    }
}
