/*
 * Immutable records that describe a blade as label/value pairs, sections with several optional
 * kinds of content, and actions.
 */
using System.Collections.Generic;

namespace Ixrito.Markup;

public sealed record BladePair(string Label, string Value, bool Derived = false);

public sealed record BladeSection(string Label, BladeSectionKind Kind, bool Open)
{
    /// <summary>
    /// An unset list property defaults to an empty collection rather than null. Record equality
    /// compares these lists by reference, not by their contents.
    /// </summary>
    public IReadOnlyList<BladePair> Pairs { get; init; } = [];
    public IReadOnlyList<string> Columns { get; init; } = [];
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = [];
    public string? EmptyNote { get; init; }
    public string? Note { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = [];
    public IconGlyph Glyph { get; init; }
    public UiElement? Content { get; init; }
}

public sealed record BladeAction(
    string Name,
    string Label,
    bool Enabled = true,
    string? Rule = null,
    IconGlyph Glyph = IconGlyph.None);
