namespace Ixrito.Markup;

using System.Text.Json;

/// <summary>
/// The names a file carries — the suffix a pattern's composition is shipped
/// under, and the display convention a producer's library names its pattern by.
/// <para>
/// Canonicalization is the whole point of this type: the name is matched with
/// <c>Canonical(x) = string.Equals(Canonical(a), Canonical(b), OrdinalIgnoreCase)</c>
/// wherever a consumer asks whether a produced pattern is the named one. A
/// variant pattern (<c>crm-contact-edit-dialog</c>) must never be
/// treated as the record form (<c>crm-contact-form</c>) because
/// one contains the other as a substring.
/// </para>
/// </summary>
public static class PatternNames
{
    /// <summary>The file suffix that marks a pattern's composition.</summary>
    public const string Suffix = ".pattern.json";

    /// <summary>
    /// The rules file: what a reader decides about a surface BEFORE composing one, or
    /// once it has been drawn — prose, applicable or not, and never parsed.
    /// <para>
    /// The producer writes it beside its skeleton library and carries no specimen; the
    /// specimens are what exercises it. It stays with the producer: the PatternLibrary
    /// ships only skeletons.
    /// </para>
    /// </summary>
    public const string RulesSuffix = ".pattern.md";

    /// <summary>The pre-manifest suffix, still accepted for a skeleton JSON dropped into a
    /// patterns directory — never for a V2 pattern manifest.</summary>
    public const string LegacySuffix = ".form.json";

    /// <summary>The trimmed name — V2 patterns are per-element by identity.</summary>
    public static string CanonicalV2(string name)
    {
        // Only surrounding whitespace is removed. Case and aliases are left alone, because V2
        // names match their resources exactly.
        ArgumentNullException.ThrowIfNull(name);
        return name.Trim();
    }

    /// <summary>
    /// Pre-≥11d names kept as aliases — their libraries are gone, and a document landing
    /// with the narrow name must still resolve to the pattern it was written for. Aliases
    /// fail only LOUDLY: a pattern the library does not ship throws.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Aliases { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["entity-main-view"] = "main-view",
            ["entity-form"] = "record-form",
        };

    /// <summary>Trims, then folds a pre-≥11d name to its current one.</summary>
    public static string Canonical(string name)
    {
        // Trimming happens before the alias lookup, so " Entity-Form " still folds: the alias
        // dictionary ignores case.
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        // A name that is not an alias is returned trimmed but with its case unchanged. Same then
        // compares ignoring case.
        return Aliases.TryGetValue(trimmed, out var current) ? current : trimmed;
    }

    /// <summary>Whether the two names name the same pattern, ignoring case.</summary>
    public static bool Same(string a, string b) =>
        string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="path"/> is one this library reads as a pattern
    /// skeleton — a <c>.pattern.json</c>, or a legacy <c>.form.json</c> under a
    /// <c>patterns</c> directory (never a document: documents live in a diagrams
    /// directory and carry no directory segment).</summary>
    public static bool IsSkeletonFile(string path)
    {
        // Both suffix tests ignore case. A ".pattern.json" anywhere is accepted without looking at
        // the directory.
        ArgumentNullException.ThrowIfNull(path);
        if (path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!path.EndsWith(LegacySuffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // GetFullPath resolves a relative path against the current directory first, so
        // "x.form.json" is accepted only when the process runs inside a folder named patterns. The
        // ?? "" fallback covers a root path, whose directory name is null.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        // Only the immediate parent folder counts. For "a/patterns/sub/x.form.json" the parent is
        // "sub", so the file is rejected.
        return string.Equals(Path.GetFileName(dir), "patterns", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every pattern skeleton in one directory, once per canonical pattern name
    /// — a name with both a <c>.pattern.json</c> and a legacy <c>.form.json</c>
    /// resolves to the <c>.pattern.json</c> (stable sort puts it first).</summary>
    public static IReadOnlyList<string> SkeletonFilesIn(string patternsDir)
    {
        // The directory is not required to exist. A missing directory gives an empty list rather
        // than an exception.
        ArgumentException.ThrowIfNullOrEmpty(patternsDir);
        if (!Directory.Exists(patternsDir))
        {
            return Array.Empty<string>();
        }

        // Ordinal order, so the first of a pair in a case-sensitive file system wins for the
        // matching case; the OrdinalIgnoreCase set still collapses case-insensitive pairs.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The .pattern.json group is enumerated entirely before the .form.json group. That is what
        // lets a modern file claim its canonical name ahead of a legacy file with the same name.
        var chosen = new List<string>();
        foreach (var candidate in Directory.GetFiles(patternsDir, "*.pattern.json")
            .OrderBy(p => p, StringComparer.Ordinal)
            .Concat(Directory.GetFiles(patternsDir, "*.form.json")
                .OrderBy(p => p, StringComparer.Ordinal)))
        {
            // Directory.GetFiles with "*.pattern.json" can match case-insensitively on some file
            // systems. So the suffix is detected again here, ignoring case, before it is stripped.
            var file = Path.GetFileName(candidate);
            var strip = file.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)
                ? Suffix.Length
                : LegacySuffix.Length;
            // For "Contact_Form.form.json" the strip length is 10, leaving "Contact_Form".
            var name = file[..^strip];
            // Canonical folds aliases too, so "entity-form.form.json" is dropped when
            // "record-form.pattern.json" was seen. The set ignores case, so "A.pattern.json" and
            // "a.pattern.json" keep only the first in ordinal order.
            if (seen.Add(Canonical(name)))
            {
                chosen.Add(candidate);
            }
        }

        return chosen;
    }

    /// <summary>A pattern name as it is displayed before JSON escaping: the
    /// <c>-</c> or <c>_</c> separated parts joined by single spaces, the first
    /// part title-cased. Empty-safe — an empty pattern name and one made only of
    /// separators both yield the empty string.</summary>
    public static string DisplayName(string name)
    {
        // Canonical runs first, so an alias is shown under its current name: "entity-form" becomes
        // "Record form". A null name throws inside Canonical.
        var parts = Canonical(name).Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            // An input like "--_" splits into no parts after empty entries are removed, which
            // gives the empty-string result.
            return "";
        }

        // RemoveEmptyEntries guarantees every part has at least one character, so w[0] is always
        // in range. Only the first character of the first part is uppercased and the rest keep
        // their case: "crm_contact-form" becomes "Crm contact form".
        return string.Join(" ", parts.Select((w, i) => i == 0
            ? char.ToUpperInvariant(w[0]) + w[1..]
            : w));
    }

    /// <summary>The producer's display group for one pattern's artefacts:
    /// <c>Patterns · <see cref="DisplayName"/></c>. Hostile names are the caller's
    /// business to escape — this is the raw label only.</summary>
    public static string Group(string name) => "Patterns · " + DisplayName(name);

    /// <summary>The producer's display card name for one pattern's slot reference:
    /// <c>&lt;<see cref="DisplayName"/>&gt; · Slots</c>. Hostile names are the caller's
    /// business to escape — this is the raw label only.</summary>
    public static string SlotsCardName(string name) => DisplayName(name) + " · Slots";
}
