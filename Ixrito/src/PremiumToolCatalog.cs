using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito;

/// <summary>
/// Declarative description of the Premium tool chrome — its rail sections
/// (with leading glyph icons), contextual sub-rails, footer, header badges
/// and header actions. Composed once at shell init, then read straight into
/// <see cref="ShellView.Description"/>; nowhere is the shared code allowed
/// to slice or match on rail display strings. Keys identify sections and
/// actions; Glyph, Text, Nav and Label are display and keep their values.
/// </summary>
public sealed record ShellRailEntry(string Key, string Glyph, string Text, string Nav)
{
    /// <summary>
    /// Header-rail group name shown above this entry, empty by default.
    /// Purely declarative: the shell renders and traverses the names from
    /// the description without holding the semantics.
    /// </summary>
    public string Group { get; init; } = "";
}

/// <summary>
/// What the shell hands the shared code: the tool's name, plus the ordered
/// rail sections and the bottom rail (about), each entry Key + display.
/// </summary>
public sealed record ShellDescription(
    string Title,
    IReadOnlyList<ShellRailEntry> Sections,
    IReadOnlyList<ShellRailEntry> Bottom,
    IReadOnlyList<string> Footer)
{
    /// <summary>
    /// Named contextual sub-rails: a mode's second-level rail, declared by
    /// the shell beside its sections and read through
    /// <see cref="Context"/>; mode names are matched case-insensitively.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<ShellRailEntry>> Contexts { get; init; }
        = new Dictionary<string, IReadOnlyList<ShellRailEntry>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The contextual rail for the named mode, null when the shell declares
    /// nothing (or an empty rail) for it.
    /// </summary>
    public IReadOnlyList<ShellRailEntry> Context(string name) =>
        Contexts.TryGetValue(name, out var rail) && rail.Count > 0 ? rail : null;

    /// <summary>
    /// The first entry whose display text is exactly <paramref name="text"/>
    /// across the rail sections then bottom rail, null when none match.
    /// </summary>
    public ShellRailEntry ByText(string text) =>
        Sections.Concat(Bottom).FirstOrDefault(e => string.Equals(e.Text, text, StringComparison.Ordinal));

    /// <summary>
    /// The rail entry with this stable key, matched case-insensitively,
    /// null when none match. The shell resolves its claimed start tab by
    /// Key rather than by the displayed text a language rewrites.
    /// </summary>
    public ShellRailEntry ByKey(string key) =>
        Sections.Concat(Bottom).FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Header badge captions, kept in the order they are declared. Unlike the Context method, which
    /// turns an empty rail into null, this defaults to an empty array, so a description that
    /// declares no badges can still be enumerated without a null check. Badges, like the other
    /// header lists, are settable only through an object initializer, so they are fixed once the
    /// description is composed.
    /// </summary>
    public IReadOnlyList<string> Badges { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The tool's header actions that aren't tabs. Any tool may declare
    /// actions.
    /// </summary>
    public IReadOnlyList<ShellHeaderAction> Actions { get; init; } = Array.Empty<ShellHeaderAction>();

    /// <summary>
    /// Header-rail buttons packed at the lead, immediately after the logo
    /// and before the tabs — declared by the shell rather than in code.
    /// </summary>
    public IReadOnlyList<ShellHeaderAction> Lead { get; init; } = Array.Empty<ShellHeaderAction>();

    /// <summary>
    /// The section shown at launch: the stable <see cref="ShellRailEntry.Key"/>,
    /// not the translatable display string, so binding survives a language
    /// change.
    /// </summary>
    public string Default { get; init; }
}

/// <summary>A plain header-rail button: a caption and its glyph name.</summary>
public sealed record ShellHeaderAction(string Name, string Label, string Glyph = "");
