using System.Text.RegularExpressions;

namespace Ixrito.Chat.Storage;

/// <summary>
/// Hand-spun duplication of an agent.
///
/// A copy is named <c>Foo (copy)</c>, <c>Foo (copy 2)</c>, … probing past whatever
/// already exists rather than overwriting it or refusing. Pure, so the
/// copy-to-avoid-name-collision rule is testable without a store.
/// </summary>
public static partial class AgentDuplicate
{
    /// <summary>The ` (copy)` / ` (copy N)` suffix on a name that already carries one.</summary>
    [GeneratedRegex(@"\s*\(copy(?:\s+\d+)?\)$", RegexOptions.IgnoreCase)]
    private static partial Regex CopySuffix();

    /// <summary>
    /// The name with any ` (copy)` / ` (copy N)` suffix stripped — what the user sees as the
    /// agent's name before it had taken a copy's shape.
    /// </summary>
    public static string BaseName(string name) => CopySuffix().Replace(name.Trim(), "").Trim();

    /// <summary>
    /// The name for the next copy of <paramref name="original"/>: <c>"Name (copy)"</c>,
    /// then <c>"Name (copy 2)"</c>, then <c>"Name (copy 3)"</c>, …, the first of those
    /// not already present among <paramref name="existingNames"/> (case-insensitively —
    /// Windows filesystems make that the right equivalence here too).
    ///
    /// Copies the <em>base</em> name, so copying a copy does not yield
    /// "Name (copy) (copy)" — it yields "Name (copy 2)", "Name (copy 3)" while those are
    /// free, which is how the user sees what this conveys: these are all copies of
    /// "Name".
    /// </summary>
    public static string CopyName(string original, IEnumerable<string> existingNames)
    {
        // Names are trimmed before comparing, so " Foo (copy) " counts as taken for "Foo (copy)".
        // Duplicates in the input collapse harmlessly in the set.
        var taken = new HashSet<string>(existingNames.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        var baseName = BaseName(original);
        // A name like "(copy 3)" strips to nothing; falling back to the trimmed original yields
        // "(copy 3) (copy)" rather than a bare " (copy)".
        if (baseName.Length == 0) baseName = original.Trim(); // degenerate name that is only a copy suffix
        // Only reached for an empty or whitespace-only name, so a copy always has visible text
        // before its suffix.
        if (baseName.Length == 0) baseName = "Agent";

        var candidate = baseName + " (copy)";
        // Numbering starts at 2 because the unnumbered "(copy)" plays the role of the first copy:
        // with "Foo (copy)" and "Foo (copy 2)" taken, this returns "Foo (copy 3)".
        var n = 2;
        // The loop ends because the taken set is finite and each probe uses a new number.
        while (taken.Contains(candidate))
        {
            candidate = $"{baseName} (copy {n})";
            n++;
        }
        return candidate;
    }

    /// <summary>
    /// The agent to save as a hand copy of <paramref name="source"/>: a fresh
    /// <paramref name="newId"/>, a <see cref="CopyName">collision-avoiding name</see>, and
    /// <paramref name="nowUtc"/> as both timestamps.
    /// </summary>
    public static ChatAgentData Of(ChatAgentData source, IEnumerable<string> existingNames, string newId, DateTime nowUtc)
        => Of(source, existingNames, newId, nowUtc, []);

    /// <summary>
    /// Spins a copy whose tool grants are checked against the <em>contributed</em> tools
    /// as well, through <c>AgentScope.PermittedKeepingUnoffered</c>. A copy without
    /// explicit grants is returned as is.
    /// </summary>
    public static ChatAgentData Of(
        ChatAgentData source,
        IEnumerable<string> existingNames,
        string newId,
        DateTime nowUtc,
        IReadOnlyList<ChatToolGrant> contributed)
    {
        // Every other field, tool grants included, is carried over from the source unchanged.
        var spun = source with
        {
            Id = newId,
            Name = CopyName(source.Name, existingNames),
            CreatedUtc = nowUtc,
            UpdatedUtc = nowUtc
        };
        var grants = spun.ToolGrants;
        // Null grants are kept as null instead of being narrowed, so the copy keeps whatever
        // meaning no explicit grants has for the source.
        if (grants is null) return spun;

        return spun with { ToolGrants = AgentScope.PermittedKeepingUnoffered(spun, grants, contributed) };
    }
}
