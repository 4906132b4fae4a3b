namespace Ixrito.Markup;

/// <summary>The shown main view: one opened document, the actions
/// composed for it, and its sections.</summary>
/// <param name="EmptyTitle">The empty state's title.</param>
/// <param name="EmptyBody">The empty state's body.</param>
/// <param name="Title">The opened document's name.</param>
/// <param name="Summary">The opened document's summary line.</param>
/// <param name="Actions">The actions, in their render order.</param>
/// <param name="Sections">The sections, in their render order.</param>
public sealed record MainViewBlade(
    string EmptyTitle,
    string EmptyBody,
    string Title,
    string Summary,
    IReadOnlyList<MainViewAction> Actions,
    IReadOnlyList<MainViewSection> Sections)
{
    /// <summary>
    /// Being required, every construction of the record must set this in its initializer, even when
    /// the value set is null.
    /// </summary>
    public required string? EmptyTitleFrom { get; init; }

    /// <summary>The required fields the opened variant still lacks,
    /// announced above the sections; null when there is nothing to
    /// announce.</summary>
    public required MainViewIncomplete? Incomplete { get; init; }
}

/// <summary>The required fields of the opened variant, announced
/// above its sections while some of them still lack a value.</summary>
/// <param name="Lead">The variant's name.</param>
/// <param name="Fields">Its required fields, in the order the
/// variant declared them.</param>
public sealed record MainViewIncomplete(
    string Lead,
    IReadOnlyList<string> Fields)
{
    /// <summary>The notice's single line, over just the fields
    /// still lacking a value; null when none lacks one.</summary>
    /// <param name="lacks">Each field still lacking value.</param>
    public string? LineFor(Func<string, bool> lacks)
    {
        // A null predicate throws here, before any field is tested.
        ArgumentNullException.ThrowIfNull(lacks);

        // Where keeps the order the variant declared, and ToList runs lacks once per field, so the
        // count and the join below do not test the fields a second time. A field listed twice in
        // Fields appears twice in the line if it lacks a value.
        var missing = Fields.Where(lacks).ToList();
        // With Lead "Invoice", Fields A, B and C, and lacks true for A and C only, the line is
        // "Invoice: A, C". Null, not an empty line, comes back when no field lacks a value, and
        // also when Fields is empty.
        return missing.Count == 0
            ? null
            : Lead + ": " + string.Join(", ", missing);
    }
}

/// <summary>One action of the shown main view.</summary>
/// <param name="Name">The action's name.</param>
/// <param name="Label">The label shown on the button.</param>
/// <param name="Glyph">The glyph the button shows; null when there is
/// none to show.</param>
/// <param name="Variant">The button's variant.</param>
/// <param name="First">True for the leftmost,
/// <see langword="false" /> for the rest.</param>
/// <param name="Last">True for the rightmost,
/// <see langword="false" /> for the rest.</param>
/// <param name="Enabled">True the reader may ask this action to run;
/// false a rule refused it and <see cref="Refusals" /> lists
/// why.</param>
/// <param name="Rule">The rule that judged it.</param>
/// <param name="Confirm">A note shown before the action runs.</param>
/// <param name="Refusals">Each <see cref="MainViewRefusal" /> this
/// action's rules found.</param>
public sealed record MainViewAction(
    string Name,
    string Label,
    string? Glyph,
    string Variant,
    bool First,
    bool Last,
    bool Enabled,
    string Rule,
    string? Confirm,
    IReadOnlyList<MainViewRefusal> Refusals);

/// <summary>One rule that refused a <see cref="MainViewAction" />.</summary>
/// <param name="When">The rule's summary line, shown as plain
/// text.</param>
/// <param name="Rule">The source line as written.</param>
public sealed record MainViewRefusal(string When, string Rule);

/// <summary>One section a document holds.</summary>
/// <param name="Label">The section's label.</param>
/// <param name="Kind">The section's kind.</param>
/// <param name="Open">True the section opens open; false
/// closed.</param>
/// <param name="Fields">The section's field pairs, in their
/// order.</param>
public sealed record MainViewSection(
    string Label,
    string Kind,
    bool Open,
    IReadOnlyList<MainViewPair> Fields)
{
    /// <summary>The column headings, left to right.</summary>
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    /// <summary>The note shown when the section holds no rows;
    /// <see langword="null" /> when none is set.</summary>
    public string? EmptyNote { get; init; }

    /// <summary>The section's body text.</summary>
    public string? Note { get; init; }

    /// <summary>The section's own icon; <see langword="null" /> when
    /// none is declared.</summary>
    public string? Glyph { get; init; }

    /// <summary>The section's own id.</summary>
    public string? Component { get; init; }

    /// <summary>True the section does not take edits.</summary>
    public bool ReadOnly { get; init; }
}
