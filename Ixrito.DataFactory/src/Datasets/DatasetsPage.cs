/*
 * Shows datasets in a grid inside a MainViewFrame, with a filter strip (segments plus search)
 * above it and a detail blade for the selected row. The constructor turns control events into the
 * page's own events. Filter and search changes raise FilterChanged, and selection changes raise
 * SelectionChanged; the page does not reload itself, so its handlers decide when to call
 * RefreshAsync or BindDetailAsync. RefreshAsync fills the grid from the service and restores the
 * selection, then BindDetailAsync fetches detail and usage, and ShowSelection writes them into the
 * blade.
 */
using Ixrito.DataFactory.Application.Datasets;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.DataFactory.Datasets;

/// <summary>The Datasets master view. A dataset is an edge: a sourced thing, its format, rows,
/// last write, freshness, and what consumes it.</summary>
public sealed class DatasetsPage : Grid, ICollapseAware
{
    /// <summary>
    /// The constructor's action handler compares against this same string, and ShowActions
    /// registers it, so both refer to one command name.
    /// </summary>
    public const string OpenSchemaCommand = "openSchema";
    public const string LinkSourceCommand = "linkSource";

    private readonly DatasetService _service;
    private readonly DataGrid _grid = new()
    {
        WidthUnit = SizeUnit.Percent,
        HeightUnit = SizeUnit.Percent,
        Bounds = SKRect.Create(0, 0, 100, 100),
    };
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, 34) };
    private readonly MainViewFrame _frame;
    private readonly FilterStrip _filterStrip = new() { ShowSearch = true };
    /// <summary>
    /// These return the strip's own controls, not separate instances.
    /// </summary>
    private SegmentedControl _filter => _filterStrip.Segments;
    private SearchBox _search => _filterStrip.Search;
    private IReadOnlyList<DatasetSummary> _rows = [];
    /// <summary>
    /// Records whether any dataset exists regardless of filter or search; it picks the grid's empty
    /// message and the foot text.
    /// </summary>
    private bool _anyExist;

    public event Action<string>? OpenSchemaRequested;
    public event Action? LinkSourceRequested;
    public event Action? FilterChanged;
    public event Action? SelectionChanged;

    public DatasetsPage(DatasetService service)
    {
        _service = service;
        _filter.Items.AddRange(["All", "Fresh", "Stale"]);
        _filter.SelectedIndex = 0;
        _filter.SelectionChanged += _ => FilterChanged?.Invoke();
        _search.Placeholder = "Search datasets…";
        _search.SearchRequested += _ => FilterChanged?.Invoke();

        BuildColumns();
        _grid.SelectionChanged += _ => SelectionChanged?.Invoke();

        _frame = MainViewFrame.Build(_grid, _foot, _filterStrip);
        _foot.Grid = _grid;
        _frame.PrimaryInvoked += () => LinkSourceRequested?.Invoke();
        _frame.ActionInvoked += name =>
        {
            // Open schema does nothing without a selection; the selected row's Id is what gets
            // passed on.
            if (name == OpenSchemaCommand && Selected is { } s) OpenSchemaRequested?.Invoke(s.Id);
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);
        // With no arguments this puts the blade into its "Nothing selected" state from the start.
        ShowSelection();
    }

    public MainViewFrame Frame => _frame;
    public FrameDispatcher? Ui { get; set; }
    public float CollapseWidth { get; set; }
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;
    public SegmentedControl Filter => _filter;
    public SearchBox SearchBox => _search;

    /// <summary>Searches for the given dataset without making the person retype its name.</summary>
    public void SearchFor(string query)
    {
        _search.Text = query;
        FilterChanged?.Invoke();
    }

    public override void Layout()
    {
        // A CollapseWidth of zero or less falls back to the page's own width.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
    }

    public DatasetSummary? Selected => _grid.SelectedItem as DatasetSummary;
    /// <summary>
    /// The segment index is cast straight to DatasetFilter, so the item order set in the
    /// constructor must match the enum's values; Max turns an index of -1 into 0.
    /// </summary>
    public DatasetFilter CurrentFilter => (DatasetFilter)Math.Max(0, _filter.SelectedIndex);

    /// <summary>Reloads from the service, keeping the selected row when it still exists.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Two queries: the filtered rows to show, and an unfiltered list used only to tell "none
        // match" from "none exist".
        _rows = await _service.ListAsync(CurrentFilter, _search.Text, ct).ConfigureAwait(true);
        var all = await _service.ListAsync(DatasetFilter.All, null, ct).ConfigureAwait(true);
        await FrameSwitch.SwitchTo(Ui);
        _anyExist = all.Count > 0;

        // The Id is captured before Items is cleared. Matching by Id reselects the row even when
        // the service returns new objects; if the row was filtered out, the selection becomes
        // null.
        var keep = Selected?.Id;
        _grid.Items.Clear();
        foreach (var r in _rows) _grid.Items.Add(r);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : _rows.FirstOrDefault(r => r.Id == keep);
        _grid.EmptyMessage = DatasetService.EmptyMessage(_anyExist);
        _grid.FilteredEmptyMessage = "No dataset matches the column filters.";
        _frame.ShowHeader("Datasets", Plural(_rows.Count), "Link a source");
        _foot.Text = _anyExist ? "" : "Datasets are created by the agent, not by hand";
        _foot.SelectedNoun = "selected";
        await BindDetailAsync(ct).ConfigureAwait(true);
        // BindDetailAsync awaits the service, so this switches back to the Ui dispatcher before
        // Layout runs.
        await FrameSwitch.SwitchTo(Ui);
        Layout();
    }

    public async Task BindDetailAsync(CancellationToken ct = default)
    {
        // With no selection, the blade gets the placeholder and the service is not called.
        if (Selected is not { } s) { ShowSelection(); return; }

        var detail = await _service.DetailAsync(s.Id, ct).ConfigureAwait(true);
        var usedIn = await _service.UsedInAsync(s.Id, ct).ConfigureAwait(true);
        await FrameSwitch.SwitchTo(Ui);
        ShowSelection(s, detail, usedIn);
    }

    private void ShowSelection(DatasetSummary? s = null, DatasetDetail? d = null, IReadOnlyList<string>? usedIn = null)
    {
        if (s is null)
        {
            _frame.ShowBlade("Nothing selected", "", "Select a dataset to see its facts.");
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice();
            return;
        }
        // Detail values win over summary values when a detail was loaded; Freshness always comes
        // from the summary.
        _frame.ShowBlade(s.Id, s.Freshness.ToString(), $"{d?.Format ?? s.Format} · {d?.Source ?? s.Source}");
        _frame.ShowSections(
            ("Source", d?.Source ?? s.Source),
            ("Format", d?.Format ?? s.Format),
            ("Path", d?.Path ?? "—"),
            ("Rows", Compact(d?.Rows ?? s.Rows)),
            ("Last write", (d?.LastWrite ?? s.LastWrite)?.ToString("dd MMM HH:mm") ?? "—"),
            ("Freshness", s.Freshness.ToString()),
            ("Used in", usedIn is { Count: > 0 } ? string.Join(", ", usedIn) : "nothing yet"));
        // The notice carries a "Blocked" title only when DriftNote is non-empty; otherwise the
        // title is null.
        _frame.ShowNotice(d?.DriftNote is { Length: > 0 }
            ? "Blocked" : null, d?.DriftNote, InfoBarSeverity.Error);
        _frame.ShowActions((OpenSchemaCommand, "Open schema", true));
    }

    /// <summary>
    /// For example, 1 gives "1 dataset" and 1234 gives "1,234 datasets", with grouping from the
    /// current culture.
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 dataset" : $"{rows:N0} datasets";

    private void BuildColumns()
    {
        _grid.Columns.AddRange(
        [
            new DataGridColumn { Id = "id", Header = "Dataset", Width = GridLength.Star(1.4f), MinWidth = 150,
                ValueSelector = o => ((DatasetSummary)o).Id },
            new DataGridColumn { Id = "source", Header = "Source", Width = GridLength.Star(0.9f), MinWidth = 110,
                ValueSelector = o => ((DatasetSummary)o).Source },
            new DataGridColumn { Id = "format", Header = "Format", Width = GridLength.Pixels(88),
                ValueSelector = o => ((DatasetSummary)o).Format },
            new DataGridColumn { Id = "rows", Header = "Rows", Width = GridLength.Pixels(96),
                ValueSelector = o => Compact(((DatasetSummary)o).Rows) },
            new DataGridColumn { Id = "written", Header = "Last write", Width = GridLength.Pixels(110),
                ValueSelector = o => ((DatasetSummary)o).LastWrite?.ToString("dd MMM HH:mm") ?? "—" },
            new DataGridColumn { Id = "fresh", Header = "Freshness", Width = GridLength.Pixels(100),
                ValueSelector = o => ((DatasetSummary)o).Freshness.ToString() },
        ]);
    }

    /// <summary>
    /// For example, 1_500_000 gives "1.5M", 12_345 gives "12.3k" and 999 gives "999". Because of
    /// rounding, 999_999 gives "1000k". Negative counts fall through to plain ToString.
    /// </summary>
    private static string Compact(long n) => n switch
    {
        >= 1_000_000 => $"{n / 1_000_000.0:0.#}M",
        >= 1_000 => $"{n / 1_000.0:0.#}k",
        _ => n.ToString(),
    };
}
