using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.DataFactory.Application.Triggers;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.DataFactory.Triggers;

/// <summary>
/// Triggers — what fires a pipeline, and whether it currently will.
///
/// <para><b>One list</b>, because a trigger is either watching or it is not — there is
/// no list of actions on it to need its own column, and the detail pane is where the
/// uncommon ones go.</para>
///
/// <para><b>The blade says what will happen</b>, not what the trigger's settings are: a
/// stopped trigger with a perfect schedule is the case that looks fine in a table and
/// fires nothing, so the notice says that on its own.</para>
/// </summary>
public sealed class TriggersPage : Grid, ICollapseAware
{
    /// <summary>Toggles Enabled.</summary>
    public const string ToggleCommand = "toggle";
    public const string EditCommand = "edit";
    public const string DeleteCommand = "delete";

    private readonly TriggerService _service;
    private readonly MainViewFrame _frame;

    public FrameDispatcher? Ui { get; set; }
    public float CollapseWidth { get; set; }
    public event Action<TriggerSummary>? EditRequested;
    public event Action<TriggerSummary>? ToggleRequested;
    public event Action<TriggerSummary>? DeleteRequested;
    public event Action? SelectionChanged;

    private readonly DataGrid _grid = new DataGrid { WidthUnit = SizeUnit.Fill, HeightUnit = SizeUnit.Fill, Bounds = SKRect.Create(0, 0, 100, 100) };
    private readonly FootStrip _foot = new FootStrip { Bounds = SKRect.Create(0, 0, 0, 34) };
    private readonly FilterStrip _filterStrip = new FilterStrip { ShowSearch = false };
    private IReadOnlyList<TriggerSummary> _rows = Array.Empty<TriggerSummary>();

    public TriggersPage(TriggerService service)
    {
        _service = service;
        BuildColumns();

        _grid.SelectionChanged += _ => SelectionChanged?.Invoke();

        _frame = MainViewFrame.Build(_grid, _foot, _filterStrip);
        _foot.Grid = _grid;

        // Primary (New trigger) sends a null trigger through EditRequested; handlers take null to
        // mean create.
        _frame.PrimaryInvoked += () => EditRequested?.Invoke(null!);
        _frame.ActionInvoked += name =>
        {
            // Actions apply to the highlighted row; with nothing highlighted they do nothing.
            var t = Shown as TriggerSummary;
            if (t is null) return;
            switch (name)
            {
                case ToggleCommand: ToggleRequested?.Invoke(t); break;
                case EditCommand: EditRequested?.Invoke(t); break;
                case DeleteCommand: DeleteRequested?.Invoke(t); break;
            }
        };

        RowSpacing = ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(_frame.Root, 0, 0);

        ShowSelection();
    }

    public override void Layout()
    {
        // A CollapseWidth set from outside wins over the page's own width; 0 means use
        // Bounds.Width.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
    }

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;

    /// <summary>The highlighted trigger — or <c>null</c>.</summary>
    public TriggerSummary? Shown => _grid.SelectedItem as TriggerSummary;

    /// <summary>Reads the store and repaints the list and blade.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var triggers = await _service.ListAsync(ct);
        await FrameSwitch.SwitchTo(Ui);
        _rows = triggers;

        // The selected id is taken before the items are cleared, then matched again by Id, because
        // the new list holds new instances. If the id has gone, the selection becomes null.
        var keep = Shown?.Id;
        _grid.Items.Clear();
        foreach (var t in _rows) _grid.Items.Add(t);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : _rows.FirstOrDefault(t => t.Id == keep);

        _grid.EmptyMessage = "No triggers yet";
        _grid.FilteredEmptyMessage = "No trigger matches the column filters.";
        _frame.ShowHeader("Triggers", Plural(_rows.Count), "New trigger");
        _foot.SelectedNoun = "selected";

        // The blade is rebound after the grid, so it reflects the reselected row or the empty
        // state.
        await BindDetailAsync(ct);
        await FrameSwitch.SwitchTo(Ui);
        Layout();
    }

    /// <summary>Loads the highlighted trigger's detail and repaints the blade from it.</summary>
    public async Task BindDetailAsync(CancellationToken ct = default)
    {
        var selected = Shown;
        if (selected is null)
        {
            ShowSelection();
            return;
        }

        var detail = await _service.DetailAsync(selected.Id, ct);
        // The two service calls run in order, not at the same time; the blade is only repainted
        // once both have returned.
        var watches = await _service.WatchesAsync(selected, ct);
        await FrameSwitch.SwitchTo(Ui);
        ShowSelection(selected, detail, watches);
    }

    private void ShowSelection(TriggerSummary? summary = null, TriggerDetail? detail = null, string? watches = null)
    {
        if (summary is null)
        {
            _frame.ShowBlade("Nothing selected", "", "Select a trigger to see when it fires.");
            _frame.ShowSections(Array.Empty<(string, string)>());
            _frame.ShowActions(Array.Empty<(string Id, string Label, bool)>());
            _frame.ShowNotice(null, null);
            return;
        }

        // When it will fire is what matters for a schedule, and the last thing that
        // happened is what to look at for one that runs off a watermark or not at all.
        watches ??= detail?.NextFires.Count > 0
            ? string.Join(", ", detail.NextFires.Take(3).Select(f => f.ToString("dd MMM HH:mm")))
            : "—";

        _frame.ShowBlade(summary.Id, summary.Enabled ? "Enabled" : "Stopped", Label(summary.Kind) + " · " + summary.Recurrence);
        _frame.ShowSections(new[]
        {
            ("Type", Label(summary.Kind)),
            ("Recurrence", summary.Recurrence),
            ("State", summary.Enabled ? "Enabled" : "Stopped"),
            ("Starts", Starts(summary.Pipelines)),
            ("Next fires", watches),
            (WatermarkLabel(summary.Kind), detail?.LastFire?.ToString("dd MMM HH:mm") ?? "never"),
        });
        // The notice shows only for a stopped trigger; an enabled one passes null, which hides it.
        _frame.ShowNotice(
            summary.Enabled ? null : "Stopped",
            summary.Enabled ? null : "This trigger is not firing, so " + Starts(summary.Pipelines) + " will not start on its schedule.",
            InfoBarSeverity.Warning);
        _frame.ShowActions(new[]
        {
            (ToggleCommand, summary.Enabled ? "Stop" : "Start", true),
            (EditCommand, "Edit", true),
            (DeleteCommand, "Delete…", true),
        });
    }

    /// <summary>
    /// What this row's last-fire column is called.
    /// <para>A tumbling and a change-feed trigger run off where they have read to, so for
    /// those the timestamp is a watermark; for every other kind it is when it last fired.</para></summary>
    public static string WatermarkLabel(TriggerKind kind)
    {
        switch (kind)
        {
            case TriggerKind.Tumbling:
            // Event is the kind labelled "Change feed" in the UI.
            case TriggerKind.Event:
                return "Watermark";
            default:
                return "Last fire";
        }
    }

    /// <summary>
    /// N0 adds group separators, e.g. 1200 gives "1,200 triggers"; exactly one gives the singular.
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 trigger" : $"{rows:N0} triggers";

    // -- columns ---------------------------------------------------------

    private void BuildColumns()
    {
        _grid.Columns.AddRange(new[]
        {
            new DataGridColumn
            {
                Id = "id", Header = "Trigger", Width = GridLength.Star(1.3f), MinWidth = 140,
                ValueSelector = o => ((TriggerSummary)o).Id,
            },
            new DataGridColumn
            {
                Id = "kind", Header = "Type", Width = GridLength.Pixels(110),
                ValueSelector = o => Label(((TriggerSummary)o).Kind),
            },
            new DataGridColumn
            {
                Id = "recurrence", Header = "Recurrence", Width = GridLength.Star(1), MinWidth = 130,
                ValueSelector = o => ((TriggerSummary)o).Recurrence,
            },
            new DataGridColumn
            {
                Id = "pipelines", Header = "Starts", Width = GridLength.Star(1), MinWidth = 120,
                ValueSelector = o => Starts(((TriggerSummary)o).Pipelines),
            },
            new DataGridColumn
            {
                Id = "next", Header = "Next fire", Width = GridLength.Pixels(120),
                ValueSelector = o => ((TriggerSummary)o).NextFire?.ToString("dd MMM HH:mm") ?? "—",
            },
            new DataGridColumn
            {
                Id = "enabled", Header = "State", Width = GridLength.Pixels(100),
                ValueSelector = o => ((TriggerSummary)o).Enabled ? "Enabled" : "Stopped",
            },
        });
    }

    /// <summary>
    /// Any kind not listed, including Manual, is labelled "Manual".
    /// </summary>
    private static string Label(TriggerKind kind) => kind switch
    {
        TriggerKind.Schedule => "Schedule",
        TriggerKind.Tumbling => "Tumbling",
        TriggerKind.Event => "Change feed",
        _ => "Manual",
    };

    /// <summary>
    /// An empty list reads "nothing", so the column and notice never show a blank.
    /// </summary>
    private static string Starts(IReadOnlyList<string> pipelines) =>
        pipelines.Count == 0 ? "nothing" : string.Join(", ", pipelines);
}
