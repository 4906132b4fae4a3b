namespace Ixrito.Markup;

/// <summary>
/// One tab of a tabbed record form. The tab strip is rendered by the <see cref="RecordForm"/>; only
/// the active tab builds its sections, and an unsupported <see cref="Kind"/> still shows the tab so
/// the rest of the form is not blanked.
/// </summary>
/// <remarks>
/// A collection tab (<c>Kind = "collection"</c>) hosts the detail form's child-collection table.
/// Its <c>Columns</c>/<c>Actions</c>/<c>Rules</c> are parsed from the same executable authoring, and the
/// host still binds its <c>HostOwned</c> members (<see cref="RecordFormContract.ChildCollections"/>).
/// <c>EmptyState</c> is the tab's empty-state text (<c>emptyState="…"</c>). <c>SaveWrites</c>
/// (<c>saveWrites="…"</c>) names the bound collection whose edits persist with the record.
/// </remarks>
/// <param name="Label">The tab's visible label.</param>
/// <param name="Kind">
/// The saved-record context this tab builds for: <c>general</c> (the field sections), <c>collection</c>
/// (table + New + toolbar editing) or <c>collectionItem</c> (a sibling tool tab reached through the
/// toolbar's <c>viewCollection</c> rule). The runtime IDs stay camelCase; F renders any other kind as a
/// stable, empty placeholder.
/// </param>
/// <param name="Sections">
/// The tab's field sections — only the active tab builds them. Empty for a collection tab, whose
/// body is <see cref="Collection"/>.
/// </param>
public sealed record RecordFormTab(string Label, string Kind, IReadOnlyList<RecordFormSection> Sections)
{
    /// <summary>
    /// The tab's empty-state text (<c>emptyState="…"</c>), shown while its grid has no row in the
    /// saved record. See <see cref="RecordFormCollection.EmptyState"/>.
    /// </summary>
    public string? EmptyState { get; init; }

    /// <summary>
    /// Declares which bound collection's edits persist with the record's Save (<c>saveWrites=
    /// "&lt;BINDING&gt;"</c>). See <see cref="RecordFormCollection.WritesCollection"/>.
    /// </summary>
    public string? SaveWrites { get; init; }

    /// <summary>
    /// The parties subsection's own surface mode (<c>parties role="buyer|seller"</c>). Null marks
    /// a tab without a parties section.
    /// </summary>
    public RecordFormParties? Parties { get; init; }

    /// <summary>
    /// The collection tab's table — the grid's columns, row menu and collection diagnostics.
    /// </summary>
    public RecordFormCollection? Collection { get; init; }
}
