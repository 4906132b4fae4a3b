namespace Ixrito.Markup;

/// <summary>
/// A <c>collection</c> tab's table — the executable section/grid authoring (<c>rowActions</c>/
/// <c>columns</c>/<c>rules</c>) parsed like the detail form's own child-collection sections.
/// The host still binds the <c>HostOwned</c> rows/selection, dispatches the actions and owns the
/// dialog; F renders the column/delete grid around them.
/// </summary>
/// <remarks>
/// <para>
/// Own additive attributes of a collection <c>tab</c>:
/// </para>
///
/// <list type="bullet">
///   <item><c>emptyState="…"</c> — <see cref="EmptyState"/>, the tab's empty text.</item>
///   <item><c>refusalWhen="TEXT"</c> — <see cref="RefusalWhen"/>: the state under which the disabled
///   refusal rule's reason is shown.</item>
///   <item><c>refusalRule="…"</c> — <see cref="RefusalRule"/>: the rule grammar's <c>id</c>.</item>
///   <item><c>writesCollection="…"</c> — <see cref="WritesCollection"/>: the bound collection whose
///   edits persist with the record's Save.</item>
/// </list>
/// </remarks>
/// <param name="Authoring">The collection's authoring mode; <c>inline</c> marks inline-edited rows.</param>
/// <param name="Columns">The grid's columns.</param>
/// <param name="Actions">The grid's row actions.</param>
/// <param name="Rules">The grid's row rules.</param>
public sealed record RecordFormCollection(
    string Authoring,
    IReadOnlyList<RecordFormCollectionColumn> Columns,
    IReadOnlyList<RecordFormRowAction> Actions,
    IReadOnlyList<RecordFormRowRule> Rules)
{
    /// <summary>
    /// The tab's empty-state text (<c>emptyState="…"</c>), shown while the grid has no row in
    /// the saved record.
    /// </summary>
    public string? EmptyState { get; init; }

    /// <summary>The state under which the disabled refusal rule's reason is shown (<c>refusalWhen="…"</c>).</summary>
    public string? RefusalWhen { get; init; }

    /// <summary>The refusal rule's id (<c>refusalRule="…"</c>).</summary>
    public string? RefusalRule { get; init; }

    /// <summary>The bound collection whose edits persist with the record's Save (<c>writesCollection="…"</c>).</summary>
    public string? WritesCollection { get; init; }

    /// <summary>
    /// The collection governs a child hierarchy (authoring <c>embedded="true"</c>) — its rows edit
    /// inline and its overflow menu fires the hierarchy actions by their command names.
    /// False when not declared.
    /// </summary>
    public bool Embedded { get; init; }

    /// <summary>
    /// The collection's rows are edited in place instead of through row dialogs. True exactly when
    /// <see cref="Authoring"/> is <c>inline</c>.
    /// </summary>
    public bool Inline => Authoring == "inline";

    /// <summary>
    /// The row's full child-record editor: one contract (<see cref="RecordFormChildDialog.Form"/>)
    /// carrying <c>New {child}…</c> / <c>Edit {child}…</c>; F binds its field sections to the selected
    /// row of <see cref="RecordFormContract.ChildCollections"/>. Null when the section declared no
    /// <c>childRecord</c>.
    /// </summary>
    public RecordFormChildDialog? Dialog { get; init; }

    /// <summary>
    /// A single-selection resource tree the host binds (<c>lookup="true"</c>). Null when not declared.
    /// </summary>
    public RecordFormPicker? Picker { get; init; }

    /// <summary>
    /// A read-only collection host (<c>readOnly="true"</c>): its child grids may open their own row
    /// dialogs but cannot save the owning record.
    /// </summary>
    public bool ReadOnly { get; init; }

    /// <summary>
    /// This collection's title-bar act buttons (<c>&lt;choice>&lt;act>&lt;send role="button"></c>).
    /// Rendering stays host-owned: F shows each button with the action's own label, gated by its
    /// availability and any disabled refusal rule.
    /// </summary>
    public IReadOnlyList<RecordFormHeaderAct> HeaderActs { get; init; } = [];

    /// <summary>
    /// The authoring's <c>&lt;send to="header" role="section"></c> target. Null when not declared.
    /// </summary>
    public RecordFormSection? Header { get; init; }

    /// <summary>The reload target of a <c>result="collection"</c> outcome; null when unspoken.</summary>
    public RecordFormTarget? Target { get; init; }

    /// <summary>
    /// The collection's named grid rule — e.g. the filter's <c>filterFields</c> send. Null when the
    /// section spoke none.
    /// </summary>
    public string? Rule { get; init; }

    /// <summary>The named rule's <c>when=</c> statement; null for an unconditional rule.</summary>
    public string? RuleWhen { get; init; }

    /// <summary>
    /// The section's <c>&lt;HostOwned Name="….Rows"/&gt;</c> and <c>"….Selected"</c> names
    /// — the data surface the host binds.
    /// </summary>
    public IReadOnlyList<string> HostOwned { get; init; } = [];
}
