/*
 * Shows pipelines in a filterable data grid inside a MainViewFrame, with a detail blade for the
 * selected row. The filter segments, trigger list and search box only raise FilterChanged; the
 * shell is then expected to call RefreshAsync. RefreshAsync lists rows for CurrentFilter, refills
 * the grid, restores the previous selection by Id, and calls BindDetailAsync to fill the blade.
 * Row activation, the row menu and the blade actions all act on the selected row (Shown) and
 * surface as request events. Layout hides columns according to the width before the frame is
 * arranged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.DataFactory.Application.Pipelines;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.DataFactory.Pipelines;

/// <summary>
/// The pipeline list. Actions surface through the named constants below.
/// </summary>
public sealed class PipelinesPage : Grid, ICollapseAware
{
    /// <summary>Below this width Trigger and Median go.</summary>
    public const float TriggerAndMedianAbove = 1480;

    /// <summary>Below this width the Sink column goes.</summary>
    public const float SinkAbove = 1195;

    /// <summary>Below this width the selection detail is a flyout; source, id, last run and state always stay.</summary>
    public const float DetailFlyoutBelow = 900;

    // Action names.
    public const string TriggerNowCommand = "triggerNow";
    /// <summary>
    /// These names are passed to the frame in ShowActions and ShowCommands and are also matched in
    /// the ActionInvoked and CommandInvoked handlers, so a renamed value must agree in both places.
    /// </summary>
    public const string BuilderCommand = "builder";
    public const string RunsCommand = "runs";
    public const string DeleteCommand = "delete";
    public const string NewCommand = "new";

    private readonly PipelineService _service;
    /// <summary>
    /// These read through to the strip's parts on every use; field initializers run before the
    /// constructor, so _filterStrip already exists there.
    /// </summary>
    private SegmentedControl _filter => _filterStrip.Segments;
    private ComboBox _trigger => _filterStrip.List;
    private SearchBox _search => _filterStrip.Search;

    /// <summary>
    /// The dispatcher that RefreshAsync and BindDetailAsync switch to after each service call,
    /// before touching controls.
    /// </summary>
    public FrameDispatcher? Ui { get; set; }
    /// <summary>
    /// When above zero, Layout collapses columns by this width instead of the page's own
    /// Bounds.Width.
    /// </summary>
    public float CollapseWidth { get; set; }

    /// <summary>"Open in Builder" was pressed for this pipeline.</summary>
    public event Action<PipelineSummary>? BuilderRequested;

    /// <summary>New pipeline was pressed.</summary>
    public event Action? NewPipelineRequested;

    /// <summary>Delete… was pressed for this pipeline.</summary>
    public event Action<PipelineSummary>? DeleteRequested;

    /// <summary>Trigger now was pressed for an enabled pipeline.</summary>
    public event Action<PipelineSummary>? TriggerNowRequested;

    /// <summary>Runs was pressed.</summary>
    public event Action? RunsRequested;

    /// <summary>Publish all — the header action.</summary>
    public event Action? PublishAllRequested;

    /// <summary>The filter or the query changed; the shell re-queries.</summary>
    public event Action? FilterChanged;

    /// <summary>The grid selection changed.</summary>
    public event Action? SelectionChanged;

    private readonly FilterStrip _filterStrip = new();
    private readonly DataGrid _grid = new()
    {
        WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star,
        Bounds = SKRect.Create(0, 0, 100, 100),
    };
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, 34) };

    /// <summary>
    /// The rows from the last RefreshAsync; SelectById searches these, not the grid's items.
    /// </summary>
    private IReadOnlyList<PipelineSummary> _rows = Array.Empty<PipelineSummary>();

    public PipelinesPage(PipelineService service)
    {
        _service = service;

        // The order must follow PipelineStateFilter, because CurrentFilter casts the selected
        // index to it; for example "Failing" at index 2 becomes (PipelineStateFilter)2.
        _filter.Items.AddRange(new[] { "All", "Enabled", "Failing", "Paused" });
        _filter.SelectedIndex = 0;
        _filter.SelectionChanged += _ => FilterChanged?.Invoke();

        _trigger.Placeholder = "Any trigger";
        // "Any trigger" is both the placeholder and item 0; CurrentFilter turns it into a null
        // trigger, meaning no narrowing by trigger.
        _trigger.Items.AddRange(new[] { "Any trigger", "Daily", "Hourly", "Tumbling", "Change feed", "Weekly", "Manual" });
        _trigger.SelectionChanged += _ => FilterChanged?.Invoke();

        _search.Placeholder = "Search pipelines…";
        _search.SearchRequested += _ => FilterChanged?.Invoke();

        BuildColumns();
        _grid.SelectionChanged += _ => SelectionChanged?.Invoke();
        // Activating a row opens it in the Builder; items that are not PipelineSummary are
        // ignored.
        _grid.RowActivated += item =>
        {
            if (item is PipelineSummary summary)
            {
                BuilderRequested?.Invoke(summary);
            }
        };
        // The menu is built once; each item looks up Shown when clicked, so it acts on whatever
        // row is selected at that moment.
        _grid.ContextMenu = RowMenu().ToList();

        // _frame is the readonly field declared beside Layout; it can be assigned only here, and
        // the foot is linked to the grid once the frame is built.
        _frame = MainViewFrame.Build(_grid, _foot, _filterStrip);
        _foot.Grid = _grid;
        _frame.PrimaryInvoked += () => PublishAllRequested?.Invoke();
        _frame.CommandInvoked += name =>
        {
            if (name == NewCommand)
            {
                NewPipelineRequested?.Invoke();
            }
        };
        // Trigger now never reaches the event for a paused pipeline.
        _frame.ActionInvoked += name =>
        {
            // Every blade action needs a selected row; with none, nothing is raised.
            if (Shown is not { } summary)
            {
                return;
            }
            switch (name)
            {
                // The guard means a paused pipeline matches no case and falls through silently.
                case TriggerNowCommand when summary.IsEnabled:
                    TriggerNowRequested?.Invoke(summary);
                    break;
                case BuilderCommand:
                    BuilderRequested?.Invoke(summary);
                    break;
                case RunsCommand:
                    RunsRequested?.Invoke();
                    break;
                case DeleteCommand:
                    DeleteRequested?.Invoke(summary);
                    break;
            }
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        // One star row and one star column, so the frame root fills the page.
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(_frame.Root, 0, 0);

        // Starts with the "Nothing selected" blade until a row is chosen and bound.
        ShowSelection();
    }

    private readonly MainViewFrame _frame;
    public override void Layout()
    {
        // For example, at 1300 the trigger and median columns go while sink stays; at 1000 sink
        // goes too.
        var width = CollapseWidth > 0 ? CollapseWidth : Bounds.Width;
        ApplyCollapse(width);
        // Width applies before the arrange pass.
        _frame.Frame.ApplyWidth(width);
        base.Layout();
    }

    /// <summary>The assembled frame.</summary>
    public MainViewFrame Frame => _frame;

    public DataGrid Grid => _grid;
    public SegmentedControl Filter => _filter;
    public ComboBox ExtraFilter => _trigger;
    public SearchBox SearchBox => _search;
    public FilterStrip Strip => _filterStrip;

    public PipelineSummary? Shown => _grid.SelectedItem as PipelineSummary;

    /// <summary>Select a pipeline from another page. False when it is not in the current list.</summary>
    public bool SelectById(string id)
    {
        // Matches the Id exactly and takes the first match.
        var row = _rows.FirstOrDefault(p => p.Id == id);
        if (row is null)
        {
            return false;
        }
        _grid.SelectedItem = row;
        _grid.ScrollIntoView(row);
        return true;
    }

    /// <summary>
    /// Math.Max turns a SelectedIndex of -1 into 0, the first segment; a null trigger selection
    /// passes through as null.
    /// </summary>
    public PipelineFilter CurrentFilter => new(
        (PipelineStateFilter)Math.Max(0, _filter.SelectedIndex),
        _trigger.SelectedItem == "Any trigger" ? null : _trigger.SelectedItem,
        _search.Text);

    /// <summary>Select a filter segment by its label order.</summary>
    public void FilterByState(PipelineStateFilter state) => _filter.SelectedIndex = (int)state;

    /// <summary>Narrow by a trigger type by its label; returns false when it is not one.</summary>
    public bool FilterByTrigger(string label)
    {
        // The label must equal an item exactly, for example "Change feed".
        var i = _trigger.Items.IndexOf(label);
        if (i < 0)
        {
            return false;
        }
        _trigger.SelectedIndex = i;
        return true;
    }

    /// <summary>Set the query exactly as Enter in the box does.</summary>
    public void SearchFor(string query)
    {
        // The text is set first so that handlers of FilterChanged see the new query through
        // CurrentFilter.
        _search.Text = query;
        FilterChanged?.Invoke();
    }

    /// <summary>
    /// The row menu: Builder → <see cref="BuilderRequested"/>,
    /// Trigger now → <see cref="TriggerNowRequested"/> (a paused pipeline is refused there too),
    /// Runs → <see cref="RunsRequested"/>, Delete… → <see cref="DeleteRequested"/>.
    /// </summary>
    public IEnumerable<MenuItem> RowMenu()
    {
        var openInBuilder = new MenuItem { Text = "Open in Builder" };
        openInBuilder.Clicked += () => WithShown(p => BuilderRequested?.Invoke(p));
        var trigger = new MenuItem { Text = "Trigger now" };
        trigger.Clicked += () => WithShown(p =>
        {
            if (p.IsEnabled)
            {
                TriggerNowRequested?.Invoke(p);
            }
        });
        var runs = new MenuItem { Text = "Runs" };
        // Runs carries no pipeline, but like the others it needs a selection.
        runs.Clicked += () => { if (Shown is not null) { RunsRequested?.Invoke(); } };
        var delete = new MenuItem { Text = "Delete…" };
        delete.Clicked += () => WithShown(p => DeleteRequested?.Invoke(p));

        // The separator keeps Delete… apart from the other actions.
        return new[] { openInBuilder, trigger, runs, MenuItem.Separator(), delete };
    }

    /// <summary>Query and fill — keeping the selected row selected when it is still there.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The filter is read from the controls when the call starts; a change during the query
        // raises FilterChanged again.
        var result = await _service.ListAsync(CurrentFilter, ct);
        await FrameSwitch.SwitchTo(Ui);
        _rows = result.Rows;
        // Captured before the grid is cleared, and matched by Id, so that the row from the new
        // result is the one selected.
        var keep = Shown?.Id;

        _grid.Items.Clear();
        foreach (var row in _rows)
        {
            _grid.Items.Add(row);
        }
        _grid.Refresh();
        // If the kept pipeline is no longer in the result, the selection becomes null and the
        // blade shows nothing selected.
        _grid.SelectedItem = keep is null ? null : _rows.FirstOrDefault(p => p.Id == keep);

        _grid.EmptyMessage = result.EmptyMessage;
        _grid.FilteredEmptyMessage = "No pipeline matches the column filters.";
        // For example, 1 gives "1 pipeline" and 1234 gives "1,234 pipelines", with the separator
        // of the current culture.
        _frame.ShowHeader("Pipelines", Plural(_rows.Count), "Publish all");
        _frame.ShowCommands((NewCommand, "New pipeline", true));
        _foot.SelectedNoun = "selected";
        // Binding the detail awaits another service call, so control switches back to Ui before
        // Layout.
        await BindDetailAsync(ct);
        await FrameSwitch.SwitchTo(Ui);
        Layout();
    }

    /// <summary>Fetch the detailed pipeline and show it in the blade.</summary>
    public async Task BindDetailAsync(CancellationToken ct = default)
    {
        // Without a selection there is no detail to fetch; the blade is reset to its empty state.
        if (Shown is not { } summary)
        {
            ShowSelection();
            return;
        }
        // This is fetched by Id; ShowSelection falls back to the summary's values, or "—", for
        // whatever the detail lacks.
        var detail = await _service.DetailAsync(summary.Id, ct);
        await FrameSwitch.SwitchTo(Ui);
        ShowSelection(summary, detail);
    }

    private void ShowSelection(PipelineSummary? summary = null, PipelineDetail? detail = null)
    {
        if (summary is null)
        {
            _frame.ShowBlade("Nothing selected", "", "Select a pipeline to see its facts.");
            _frame.ShowSections(Array.Empty<(string Label, string Value)>());
            _frame.ShowActions(Array.Empty<(string, string, bool)>());
            _frame.ShowNotice(null, null);
            return;
        }

        // The subtitle prefers the detail's folder and trigger and joins them with " · ".
        _frame.ShowBlade(summary.Id, summary.State.ToString(),
            $"{detail?.Folder ?? summary.Folder} · {detail?.Trigger ?? summary.Trigger}");
        // An empty or whitespace-only description shows as "—"; Median always comes from the
        // summary.
        _frame.ShowSections(
            ("Folder", detail?.Folder ?? summary.Folder),
            ("Description", string.IsNullOrWhiteSpace(detail?.Description) ? "—" : detail!.Description),
            ("Trigger", detail?.Trigger ?? summary.Trigger),
            ("Container", detail?.Container ?? "—"),
            ("Concurrency", detail?.Concurrency.ToString() ?? "—"),
            ("Timeout", detail is null ? "—" : Format(detail.Timeout)),
            ("Owner", detail?.Owner ?? "—"),
            ("Median", summary.Median is { } m ? Format(m) : "—"));
        // Only a paused pipeline gets the warning; for an enabled one, title and message are both
        // null.
        _frame.ShowNotice(summary.IsEnabled ? null : "Paused",
            summary.IsEnabled ? null : "Its trigger is stopped, so it will not run on a schedule.",
            InfoBarSeverity.Warning);
        // Trigger now is refused for a paused pipeline.
        _frame.ShowActions(
            new[]
            {
                (
                    TriggerNowCommand,
                    "Trigger now",
                    summary.IsEnabled,
                    summary.IsEnabled ? null : "Paused — start its trigger to run it."
                ),
                (BuilderCommand, "Builder", true, (string?)null),
                (RunsCommand, "Runs", true, (string?)null),
            },
            new[] { (DeleteCommand, "Delete…", true) });
    }

    /// <summary>Hide the columns that do not fit the width.</summary>
    public void ApplyCollapse(float width)
    {
        // Every column's visibility is set on each call, so widening the page brings hidden
        // columns back.
        Column("trigger").Visible = width >= TriggerAndMedianAbove;
        Column("median").Visible = width >= TriggerAndMedianAbove;
        Column("sink").Visible = width >= SinkAbove;
        Column("source").Visible = true;
        Column("id").Visible = true;
        Column("last").Visible = true;
        Column("state").Visible = true;
    }

    /// <summary>
    /// Does nothing when no PipelineSummary is selected.
    /// </summary>
    private void WithShown(Action<PipelineSummary> act)
    {
        if (Shown is { } summary)
        {
            act(summary);
        }
    }

    /// <summary>
    /// First throws when no column has the id, so the ids must match those in BuildColumns.
    /// </summary>
    private DataGridColumn Column(string id) => _grid.Columns.First(c => c.Id == id);

    /// <summary>
    /// N0 adds group separators and no decimals.
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 pipeline" : $"{rows:N0} pipelines";

    /// <summary>Worst first, so a failure list is at the top rather than sorted as words.</summary>
    private static int Severity(PipelineState state) => state switch
    {
        PipelineState.Failing => 0,
        PipelineState.Enabled => 1,
        PipelineState.Paused => 2,
        _ => 3,
    };

    /// <summary>
    /// Each ValueSelector casts its item to PipelineSummary, so the grid must hold only those. The
    /// State column sorts through Severity, so an ascending sort puts Failing before Enabled before
    /// Paused.
    /// </summary>
    private void BuildColumns()
    {
        _grid.Columns.AddRange(new[]
        {
            new DataGridColumn
            {
                // The only star column besides Trigger; it takes 1.3 shares of the leftover width
                // but never less than 140.
                Id = "id", Header = "Pipeline", Width = GridLength.Star(1.3f), MinWidth = 140,
                ValueSelector = o => ((PipelineSummary)o).Id,
            },
            new DataGridColumn
            {
                Id = "source", Header = "Source", Width = GridLength.Pixels(96),
                ValueSelector = o => ((PipelineSummary)o).Source,
            },
            new DataGridColumn
            {
                Id = "sink", Header = "Sink", Width = GridLength.Pixels(84),
                ValueSelector = o => ((PipelineSummary)o).Sink,
            },
            new DataGridColumn
            {
                Id = "trigger", Header = "Trigger", Width = GridLength.Star(0.9f), MinWidth = 110,
                ValueSelector = o => ((PipelineSummary)o).Trigger,
            },
            new DataGridColumn
            {
                Id = "last", Header = "Last run", Width = GridLength.Pixels(100),
                ValueSelector = o => ((PipelineSummary)o).LastRunAt?.ToString("dd MMM HH:mm") ?? "—",
            },
            new DataGridColumn
            {
                Id = "median", Header = "Median", Width = GridLength.Pixels(88),
                ValueSelector = o => Format(((PipelineSummary)o).Median),
            },
            new DataGridColumn
            {
                Id = "state", Header = "State", Width = GridLength.Pixels(100),
                ValueSelector = o => ((PipelineSummary)o).State.ToString(),
                Comparer = Comparer<object>.Create((a, b) =>
                    Severity(((PipelineSummary)a).State).CompareTo(Severity(((PipelineSummary)b).State))),
            },
        });
    }

    /// <summary>
    /// For example, 125 s gives "2m 05s", 45 s gives "45s" and 3700 s gives "61m 40s", because
    /// minutes never roll over into hours; null gives "—".
    /// </summary>
    private static string Format(TimeSpan? t) => t is { } v
        ? v.TotalMinutes >= 1 ? $"{(int)v.TotalMinutes}m {v.Seconds:00}s" : $"{v.Seconds}s"
        : "—";
}
