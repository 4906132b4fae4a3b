/*
 * Lists the organizations that are both customer and vendor, one OffsettablePair per row, with a
 * detail blade for the selected row and a footer holding the row count and the offsettable total.
 * A search raises FilterChanged; RequeryAsync then fetches the roster for the search text,
 * switches to the Ui dispatcher and hands the rows to Show. Show refills the grid, restores the
 * previous selection by OrganizationId, refreshes the header and footer, and rebinds the detail.
 * The blade's compose action raises ComposeRequested only while the selected pair can be offset,
 * and Refusal follows the selected pair.
 */
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Settlement;

/// <summary>
/// The Offsets page (WP-076): the customers who are also vendors, so a receivable and a
/// payable with the same book can be netted.
/// </summary>
public sealed class OffsetsPage : Grid, ICollapseAware
{
    /// <summary>The blade command — offset the selected organization.</summary>
    public const string ComposeCommand = "compose";

    /// <summary>
    /// Wraps the grid, foot strip and filter strip; its Root is the only child of this page.
    /// </summary>
    private readonly MainViewFrame _frame;
    /// <summary>
    /// When null, RequeryAsync returns at once, and rows arrive only through Show.
    /// </summary>
    private readonly SettlementService? _service;
    /// <summary>
    /// Set by Show and reused by BindDetail, so the empty blade shows the same count as the header;
    /// null until the first Show.
    /// </summary>
    private string? _headerCount;

    public FrameDispatcher? Ui { get; set; }
    /// <summary>
    /// When positive, Layout uses this width in place of the page's own bounds width.
    /// </summary>
    public float CollapseWidth { get; set; }

    /// <summary>The refusal the bound organization raises, or <c>null</c> when it can be offset.</summary>
    public string? Refusal { get; private set; }

    /// <summary>The user asked to offset the selected organization.</summary>
    public event Action? ComposeRequested;

    /// <summary>
    /// The page never requeries by itself; a listener has to call RequeryAsync to apply the new
    /// search text.
    /// </summary>
    public event Action? FilterChanged;
    public event Action? SelectionChanged;

    private readonly FilterStrip _filterStrip = new();
    /// <summary>
    /// Percent units with a 100×100 rectangle make the grid fill its whole cell.
    /// </summary>
    private readonly DataGrid _grid = new()
    {
        WidthUnit = SizeUnit.Percent,
        HeightUnit = SizeUnit.Percent,
        Bounds = SKRect.Create(0, 0, 100, 100),
    };
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, FootStrip.Height) };

    public OffsetsPage(SettlementService? service = null)
    {
        _service = service;

        _filterStrip.Search.Placeholder = "Search organizations…";
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();

        // Every ValueSelector casts the row to OffsettablePair, so Items must hold only that type.
        // Amounts use "N2", so 1234.5 shows as "1,234.50" under an English culture.
        _grid.Columns.AddRange(
        [
            new()
            {
                Id = "org", Header = "Organization",
                ValueSelector = o => ((OffsettablePair)o).Name,
            },
            new()
            {
                Id = "receivable", Header = "Owed to you", Width = GridLength.Pixels(110),
                ValueSelector = o => ((OffsettablePair)o).Receivable.ToString("N2"),
            },
            new()
            {
                Id = "payable", Header = "Owed by you", Width = GridLength.Pixels(110),
                ValueSelector = o => ((OffsettablePair)o).Payable.ToString("N2"),
            },
            new()
            {
                Id = "offsettable", Header = "Offsettable", Width = GridLength.Pixels(110),
                ValueSelector = o => ((OffsettablePair)o).Offsettable.ToString("N2"),
            },
        ]);

        // The detail is rebound before SelectionChanged fires, so listeners already see the new
        // Refusal.
        _grid.SelectionChanged += _ =>
        {
            BindDetail();
            SelectionChanged?.Invoke();
        };

        _frame = BladeBar.Wrapped(MainViewFrame.Build(_grid, _foot, _filterStrip, registry: null));
        _foot.Grid = _grid;
        // This page has no primary header action, and Show passes an empty label for it too.
        _frame.HidePrimary();
        _frame.ActionInvoked += name =>
        {
            // The selection is checked again here, so no request is raised for an empty selection
            // or for a pair that cannot be offset.
            if (name == ComposeCommand && Selected is { CanOffset: true })
                ComposeRequested?.Invoke();
        };

        // A single star row and star column with no spacing let the frame's root fill the page.
        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);
        // Nothing is selected yet, so this shows the empty blade with a null count.
        BindDetail();
    }

    public override void Layout()
    {
        // The width goes to the frame before the base pass so the frame lays out at the right
        // size.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        // When FitRows returns true, a second pass measures the changed arrangement.
        if (_frame.FitRows()) base.Layout();
    }

    // ---- inspection surface ---------------------------------------------------------

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;

    public OffsettablePair? Selected => _grid.SelectedItem as OffsettablePair;

    /// <summary>
    /// ConfigureAwait(false) may resume off the UI thread; SwitchTo(Ui) returns to it before Show
    /// touches any control.
    /// </summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        if (_service is null) return;
        var rows = await _service.OffsettableRosterAsync(_filterStrip.Search.Text, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    public void Show(IReadOnlyList<OffsettablePair> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Computed first so that BindDetail, called below, shows the new count.
        _headerCount = Plural(rows.Count);

        // The selected id is captured before the items are cleared. A pair with the same id in the
        // new rows is reselected; if none exists, the selection becomes null.
        var keep = Selected?.OrganizationId;
        _grid.Items.Clear();
        _grid.Items.AddRange(rows);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(p => p.OrganizationId == keep);
        _grid.EmptyMessage = ListEmptyState.Sentence(
            "organizations", _filterStrip.Search.Text, null,
            "No organization holds both roles with open documents.");
        _grid.FilteredEmptyMessage = "No organization matches the column filters.";

        // The group total is the sum of what can be netted.
        _foot.Text = ListFoot.Join(
            ListFoot.Count(rows.Count, "organization holds both roles", "organizations hold both roles"),
            $"{rows.Sum(p => p.Offsettable):N2} offsettable");
        _frame.ShowHeader("Offsets", _headerCount, string.Empty);
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.SelectedNoun = "selected";
        // Runs after the reselect, so the blade matches whatever selection survived.
        BindDetail();
        Layout();
    }

    private void BindDetail()
    {
        // With no selection, the sections, actions and notice are cleared and Refusal is reset.
        if (Selected is not { } pair)
        {
            BladeEmpty.Show(_frame, "Offsets", "organization", _headerCount);
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice(null, null, null);
            Refusal = null;
            return;
        }

        // Set before ShowActions, which passes it as the reason the disabled compose action gives.
        Refusal = pair.Refusal;

        _frame.ShowBlade(
            pair.Name,
            badge: pair.CanOffset ? null : "Nothing to offset",
            meta: $"{pair.Receivable:N2} owed to you · {pair.Payable:N2} owed by you");
        _frame.ShowSections(
        [
            ("Owed to you", pair.Receivable.ToString("N2")),
            ("Owed by you", pair.Payable.ToString("N2")),
            ("Offsettable", pair.Offsettable.ToString("N2")),
        ]);
        _frame.ShowNotice(null, null, null);
        _frame.ShowActions(
        [
            new BladeAction(ComposeCommand, "Offset…", pair.CanOffset, Refusal, IconGlyph.Link),
        ]);
    }

    /// <summary>
    /// Examples: 1 gives "1 organization", 0 gives "0 organizations", and 2500 gives "2,500
    /// organizations".
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 organization" : $"{rows:N0} organizations";
}
