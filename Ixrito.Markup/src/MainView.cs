using System.Globalization;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// The contract's main view on the framework: <see cref="MainViewFrame"/>'s master behind a
/// <see cref="DataGrid"/>, ticks, columns assembled PER WIDTH, footer reflection — and the blade:
/// <see cref="Selected"/> dressed by the frame's detail blade from the contract's <c>blade</c> section.
/// </summary>
/// <remarks>
/// Behaviours are generic (driven by the carried columns, rules, the <c>blade</c> section tree); the host
/// supplies only the data (<see cref="IMainViewRecords"/>).
/// </remarks>
public sealed class MainView : Grid, ICollapseAware
{
    private readonly IMainViewRecords _records;
    private IBladeComponentFactory? _components;
    private IReadOnlyList<object> _all = [];

    public DataGrid List { get; } = new()
    {
        WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star,
        Bounds = SKRect.Create(0, 0, 100, 100),
    };

    public FootStrip Foot { get; } = new() { Bounds = SKRect.Create(0, 0, 0, 34) };
    public FilterStrip Strip { get; } = new();

    public string SourceCount { get; private set; } = "0";
    public string Counts { get; private set; } = "";
    public string FootLine { get; private set; } = "";

    public MainViewContract Contract { get; }
    /// <summary>(bulk action name, ticked rows) — the host persists.</summary>
    public event Action<string, IReadOnlyList<object>>? BulkInvoked;
    /// <summary>The foot action (the <c>footAction</c> section) — (ticked rows); the host persists.</summary>
    public event Action<IReadOnlyList<object>>? FootActionInvoked;
    public IReadOnlyList<object> Ticked => List.TickedItems;
    public MainViewFrame Frame { get; }

    /// <inheritdoc />
    public float CollapseWidth { get; set; }
    public IBladeComponentFactory? Components
    {
        get => _components;
        // Setting the factory rebinds the blade immediately so component sections pick up the new
        // host factories.
        set { _components = value; BindBlade(); }
    }

    /// <summary>The master section components this view does not draw: the contract's <see cref="MainViewContract.NotDrawn"/>
    /// + each blade component section whose name the host registers no factory for — the boot contract's drift signals.</summary>
    public IReadOnlyList<string> NotDrawn => [.. Contract.NotDrawn,
        .. Contract.Blade.Sections.Select((sec, i) => (sec, i))
            .Where(x => x.sec.Component is { } name && _components?.Draws(name) != true)
            .Select(x => $"blade.sections[{x.i}]: '{x.sec.Label}' is the component {x.sec.Component} — {UnregisteredNote(x.sec.Component)}")];

    /// <summary>The seam note for a component section the host does not draw — named once, on every host
    /// that shows the honest line.</summary>
    public static string UnregisteredNote(string component) =>
        $"{component} is not drawn: this host registers no blade component of that name (AB#3622).";

    public IReadOnlyList<string> Problems =>
        Contract.Problems.Concat(Frame.Problems).ToArray();

    public MainView(MainViewContract contract, IMainViewRecords records, ControlRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(records);
        Contract = contract;
        _records = records;

        Strip.Search.Placeholder = contract.SearchHint;
        // A search re-filters the last supplied rows, without going back to the host.
        Strip.Search.SearchRequested += _ => Show(_all);
        if (contract.Kinds is { Count: > 0 } kinds)
        {
            Strip.Segments.Items.AddRange(kinds);
            // The first kind starts selected, so Show filters by it unless it is "All".
            Strip.Segments.SelectedIndex = 0;
            Strip.Segments.SelectionChanged += _ => Show(_all);
        }

        foreach (var column in contract.Columns)
        {
            List.Columns.Add(new DataGridColumn
            {
                Id = column.Key,
                Header = column.Label,
                Width = column.Track,
                MinWidth = column.Floor,
                TextAlign = column.Right ? SKTextAlign.Right : SKTextAlign.Left,
                Mono = column.Mono,
                CanHide = !column.Keep,
                ValueSelector = row => records.Cell(row, column.Key), // every visit sees fresh data
                ToneSelector = row => records.Tone(row, column.Key),
                Dot = column.Dot is not null,
            });
        }
        List.CanTick = contract.Ticks.HasTicks;
        List.ShowColumnChooser = false;
        List.SelectionChanged += _ => BindBlade();
        List.CanTickItem = row => records.CanTick(row);

        foreach (string action in contract.Ticks.SetActions)
        {
            // The foot action is keyed by the slug, and that same slug is what the host sees for
            // eligibility and in BulkInvoked.
            string name = Slug(action);
            Foot.AddSetAction(name, action, row => records.CanBulk(row, name));
        }
        Foot.ShowDelete = contract.Ticks.DeleteOffered;
        Foot.SelectedSum = ticked => records.TickedSum(ticked);
        Foot.DeleteEligible = row => records.CanBulk(row, "delete");
        Foot.BulkInvoked += (name, rows) => BulkInvoked?.Invoke(name, rows);
        if (contract.FootAction is { } footAction)
        {
            Foot.SetFootAction(footAction.Label,
                IconGlyphNames.TryParse(footAction.Glyph, out var footGlyph) ? footGlyph : IconGlyph.None,
                Enum.TryParse<ButtonVariant>(footAction.Variant, ignoreCase: true, out var footVariant) ? footVariant : default,
                ticked => footAction.EnabledFor(ticked, records.Cell, contract.KindsFilter));
            Foot.FootActionInvoked += rows => FootActionInvoked?.Invoke(rows);
        }

        Frame = MainViewFrame.Build(List, Foot, Strip, registry);
        // Foot.Grid is set only after the frame is built from the list.
        Foot.Grid = List;

        // A creatable contract without a primary header action gets one from its new-record label.
        IReadOnlyList<MainViewHeaderAction> headerActions =
            contract.CanCreate && !contract.HeaderActions.Any(a => a.Variant == "Primary") && contract.NewLabel is { Length: > 0 } newLabel
                ? [.. contract.HeaderActions, new MainViewHeaderAction(newLabel, "add", "Primary")]
                : contract.HeaderActions;
        Frame.ShowHeaderActions(headerActions, contract.CanCreate, contract.NewLabel);
        Frame.ShowSubhead(contract.Subhead);
        // The in-board command bar wraps labelled buttons by column width.
        if (Frame.BladeActions is { } bar) bar.Wrap = true;
        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Frame.Root, 0, 0, 1, 1);

        // The initial empty Show sets the counts and the empty blade before any data arrives.
        Show([]);
    }

    public object? Selected => List.SelectedItem;
    public IReadOnlyList<object> Source => _all;

    /// <summary>Lower-case, the blank-separated words joined by <c>-</c>.</summary>
    public static string Slug(string label) =>
        string.Join('-', label.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    // Assembly per width (SY04): the frame takes the view's width, then the columns fit the grid's.
    public override void Layout()
    {
        // The detail window collapses by CollapseWidth when set (0 = standalone, own width).
        Frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        // The base layout must run before column fitting, because the list's own width only exists
        // after it.
        base.Layout();
        ApplyColumnWidths(List.Bounds.Width);
        // The frame's chrome may change its surface height after the base layout measured it — refit the rows once.
        if (Frame.FitRows())
            base.Layout();
    }

    /// <summary>Show the offered columns that FIT, hide the rest — optional columns with the latest
    /// <c>From</c> drop first, keep-me columns never.</summary>
    public void ApplyColumnWidths(float listWidth)
    {
        if (listWidth <= 0) return;
        // The usable width subtracts 12 for padding and, when ticks are on, 32 for the tick
        // column. For example, a 500 list with ticks leaves 456 for column floors.
        float available = listWidth - 12f - (List.CanTick ? 32f : 0f);
        var offered = Contract.Columns.Where(c => c.ShowsAt(listWidth)).ToList();
        // Optional columns are removed latest-From first, and a column without From counts as 0,
        // so it is removed last. Removal stops as soon as the remaining floors fit. Keep columns
        // are never removed, so they can still overflow the available width.
        foreach (var column in offered.Where(c => !c.Keep).OrderByDescending(c => c.From.GetValueOrDefault()).ToList())
        {
            if (offered.Sum(c => c.Floor) <= available) break;
            offered.Remove(column);
        }
        bool changed = false;
        foreach (var column in Contract.Columns)
        {
            // Contract columns without a matching grid column are skipped.
            var grid = List.Columns.FirstOrDefault(c => c.Id == column.Key);
            if (grid is null) continue;
            bool shown = offered.Contains(column);
            // A refresh happens only when some column's visibility actually flipped, so repeated
            // layouts at a steady width do not redraw the list.
            changed |= grid.Visible != shown;
            grid.Visible = shown;
        }
        if (changed)
            List.Refresh();
    }

    /// <summary>The shown columns left to right.</summary>
    public IReadOnlyList<string> VisibleColumns => [.. List.Columns.Where(c => c.Visible).Select(c => c.Id)];

    // ---- The blade ----------------------------------------------------------------------------------
    // Assembled from the carried SECTION TREE (blade.sections): pairs, named component sections (host
    // factories), rows, notes and stanzas; the host asks who is incomplete for WHICH fields (records.Lacks).
    private void BindBlade()
    {
        var blade = Contract.Blade;
        object? row = Selected;
        if (row is null)
        {
            // When the contract supplies its own empty title, the counts line is left out of the
            // empty blade so the count is not shown twice.
            bool titled = blade.EmptyTitleFrom is not null;
            Frame.ShowEmpty(
                Contract.EmptyTitleFor(SourceCount),
                titled ? null : Counts,
                Contract.EmptyBody);
            Frame.ShowIncomplete(null);
            // Both section overloads are cleared with empty arrays, so nothing from a previously
            // selected row lingers.
            Frame.ShowSections(Array.Empty<BladeSection>());
            Frame.ShowSections(Array.Empty<(string, string)>());
            Frame.ShowActions(Array.Empty<(string, string, bool)>());
            return;
        }
        // Title is assumed non-null whenever a row is selected.
        Frame.ShowBlade(MainViewContract.Fill(blade.Title!, key => _records.Cell(row, key)),
            _records.Status(row), _records.Summary(row));
        Frame.ShowSections([.. blade.Sections.Where(sec => MainViewContract.DrawnSectionKinds.Contains(sec.Kind))
            .Select(sec => Section(row, sec))]);
        Frame.ShowIncomplete(blade.Incomplete?.LineFor(f => _records.Lacks(row, f)));
        Frame.ShowActions(
            [.. blade.Actions.Select(a =>
            {
                // A disabled action always shows its rule. For an enabled action, a read-only
                // contract refuses only the last action, using ReadOnlyNote or, failing that, the
                // rule. Every other enabled action asks the host. A null refusal means the action
                // is enabled.
                string? refusal = a.Enabled
                    ? Contract.ReadOnly && a.Last ? Contract.ReadOnlyNote ?? a.Rule : _records.Refusal(row, a)
                    : a.Rule;
                return new BladeAction(a.Name, _records.ActionLabel(row, a), refusal is null, refusal, GlyphOf(a));
            })],
            null);
    }

    private static IconGlyph GlyphOf(MainViewAction action) =>
        IconGlyphNames.TryParse(action.Glyph, out var glyph) ? glyph : action.First ? IconGlyph.EditContract : action.Last ? IconGlyph.Recover : IconGlyph.None;

    private BladeSection Section(object row, MainViewSection sec) => sec.Kind switch
    {
        "component" => new BladeSection(SectionLabel(sec.Label, _records.SectionRows(row, sec).Count,
                key => _records.Cell(row, key)), BladeSectionKind.Component, sec.Open)
        {
            // Content and Note are mutually exclusive. A component the host's factory draws gets
            // content, and anything else, including a section with no component name, gets the
            // unregistered note.
            Content = sec.Component is { } name && _components?.Draws(name) == true ? _components.Create(name, row, sec) : null,
            Note = sec.Component is { } named && _components?.Draws(named) == true ? null : UnregisteredNote(sec.Component ?? "(none)"),
            Glyph = SectionGlyph(sec),
        },
        "rows" => new BladeSection(SectionLabel(sec.Label, _records.SectionRows(row, sec).Count,
                key => _records.Cell(row, key)), BladeSectionKind.Rows, sec.Open)
        {
            Columns = sec.Columns,
            Rows = _records.SectionRows(row, sec),
            EmptyNote = sec.EmptyNote,
            Glyph = SectionGlyph(sec),
        },
        "note" => new BladeSection(sec.Label, BladeSectionKind.Note, sec.Open) { Note = sec.Note, Glyph = SectionGlyph(sec) },
        "stanzas" => new BladeSection(SectionLabel(sec.Label, _records.SectionLines(row, sec).Count,
                key => _records.Cell(row, key)), BladeSectionKind.Stanzas, sec.Open)
        {
            Lines = _records.SectionLines(row, sec),
            EmptyNote = sec.EmptyNote ?? "Nothing on record.",
            Glyph = SectionGlyph(sec),
        },
        _ => new BladeSection(SectionLabel(sec.Label, sec.Fields.Count,
                key => _records.Cell(row, key)), BladeSectionKind.Pairs, sec.Open)
        {
            Pairs = [.. sec.Fields.Select(p => new BladePair(p.Label, Dash(_records.Pair(row, p)), p.IsDerived))],
            Glyph = SectionGlyph(sec),
        },
    };

    /// <summary>A section label with its count — or a cell — back in: placeholders write <c>{n}</c> (the
    /// count) and <c>{&lt;key&gt;}</c> (a field's value), so a literal label keeps reading as it always did.
    /// Returns the label untouched when it holds no placeholder.</summary>
    public static string SectionLabel(string label, int count) => SectionLabel(label, count, _ => null);
    public static string SectionLabel(string label, int count, Func<string, string?> cell)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(cell);
        // A label without '{' is returned as is, so a literal label does not go through Fill.
        if (!label.Contains('{', StringComparison.Ordinal)) return label;
        // The count is formatted with group separators in the current culture, e.g. 1234 becomes
        // "1,234" under en-US.
        string n = count.ToString("N0", CultureInfo.CurrentCulture);
        return MainViewContract.Fill(label, key => key == "n" ? n : cell(key));
    }
    /// <summary>A section's own symbol, if it names one.</summary>
    private static IconGlyph SectionGlyph(MainViewSection section) =>
        IconGlyphNames.TryParse(section.Glyph, out var glyph) ? glyph : IconGlyph.None;
    /// <summary>
    /// Blank or whitespace values display as an em dash rather than an empty cell.
    /// </summary>
    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    // ---- Assembly -----------------------------------------------------------------------------------

    /// <fr>Charge une vue principale à partir de son contrat.</fr>
    public static MainView Load(string json, IMainViewRecords records, ControlRegistry? registry = null)
        => new(MainViewContract.Parse(json), records, registry);

    /// <summary>Fill: the foot, the selection, the blade.</summary>
    public void Show(IReadOnlyList<object> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        _all = rows;
        string? kind = Contract.Kinds is { Count: > 0 } && Strip.Segments.SelectedIndex >= 0
            ? Strip.Segments.Items[Strip.Segments.SelectedIndex] : null;
        // The kinds band filters by the Kinds field; the search matches per record.
        var shown = rows.Where(r => kind is null or "All"
            || _records.Cell(r, Contract.KindsFilter) == kind)
            .Where(r => _records.Matches(r, Strip.Search.Text)).ToList();

        // The previous selection is captured before the list is cleared, because clearing can drop
        // the grid's selected item. It is restored only if the same object is still in the
        // filtered set; otherwise the blade falls back to its empty state.
        object? previous = Selected;
        List.Items.Clear();
        List.Items.AddRange(shown);
        List.Refresh();
        // A kept selection must still be a member of the shown set.
        List.SelectedItem = previous is not null && shown.Contains(previous) ? previous : null;

        // SourceCount counts every supplied row, not only the filtered ones. A contract that
        // declares a "count" derivation replaces the plain number with the host's value, computed
        // over the unfiltered rows.
        SourceCount = Contract.Derived.ContainsKey("count") ? _records.Derived("count", rows) : rows.Count.ToString("N0");

        // This resolves tokens for the foot templates. "count" and "shown" are built in, other
        // tokens are resolved only when the contract declares them as derived, and an unknown
        // token yields null for Fill to handle.
        string? Reflect(string token) => token switch
        {
            "count" => SourceCount,
            "shown" => shown.Count.ToString("N0"),
            _ when Contract.Derived.ContainsKey(token) => _records.Derived(token, rows),
            _ => null,
        };
        Counts = MainViewContract.Fill(Contract.FootLeft, Reflect);
        const string Separator = " · ";
        // Empty parts are dropped so the separator never dangles. With no shown line and an empty
        // FootRight, FootLine is "".
        FootLine = string.Join(Separator,
            new string?[] {
                Contract.ShownLine is { } line ? MainViewContract.Fill(line, Reflect) : null,
                Contract.FootRight.Length > 0 ? MainViewContract.Fill(Contract.FootRight, Reflect) : null,
            }
            .Where(s => s is { Length: > 0 }));

        Frame.ShowHeader(Contract.Plural, Counts);
        Foot.Text = FootLine;
        // BindBlade runs after the counts are recomputed because the empty blade's title and body
        // read SourceCount and Counts.
        BindBlade();
        // The summary above may have changed the foot's wrapping height — refit columns and rows.
        InvalidateLayout();
    }

    private void InvalidateLayout()
    {
        // Before the first measure the width is zero. Laying out then would fit columns against no
        // width, and ApplyColumnWidths would return early anyway.
        if (Bounds.Width <= 0) return; // unmeasured: the first measure takes its sizes from the container
        Layout();
    }
}
