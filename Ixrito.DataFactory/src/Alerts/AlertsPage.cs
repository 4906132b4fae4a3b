using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.DataFactory.Application.Alerts;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.DataFactory.Alerts;

/// <summary>
/// The alerts section: every alert the current filter returns, with the one action that means
/// anything — acknowledging it once someone is looking at it — and a way to open its target.
/// </summary>
public sealed class AlertsPage : Grid, ICollapseAware
{
    public const string AcknowledgeCommand = "acknowledge";
    public const string OpenTargetCommand = "openTarget";

    private readonly AlertService _service;
    private readonly DataGrid _grid = new()
    {
        WidthUnit = SizeUnit.Fill,
        HeightUnit = SizeUnit.Fill,
        Bounds = SKRect.Create(0, 0, 100, 100),
    };
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, 34f) };
    private readonly FilterStrip _filterStrip = new() { ShowSearch = false, SegmentsOwnWidth = 300f };

    private readonly MainViewFrame _frame;
    private SegmentedControl _filter => _filterStrip.Segments;

    private IReadOnlyList<Alert> _rows = Array.Empty<Alert>();

    public FrameDispatcher? Ui { get; set; }
    /// <summary>The width the host assigns; when unset, the page's own width is used.</summary>
    public float CollapseWidth { get; set; }

    public event Action<Alert>? AcknowledgeRequested;
    public event Action<Alert>? OpenTargetRequested;
    public event Action? FilterChanged;
    public event Action? SelectionChanged;

    public AlertsPage(AlertService service)
    {
        _service = service;

        _filter.Items.AddRange(new[] { "Firing", "Acknowledged", "All" });
        _filter.SelectedIndex = 0; // an operator lands on what is wrong, not on the whole ledger
        _filter.SelectionChanged += _ => FilterChanged?.Invoke();

        BuildColumns();
        _grid.SelectionChanged += _ => SelectionChanged?.Invoke();

        _frame = MainViewFrame.Build(_grid, _foot, _filterStrip);
        _foot.Grid = _grid;
        _frame.HidePrimary();                       // this page has no primary command
        _frame.ActionInvoked += name =>
        {
            // Actions fire only with a row selected; with none the command is ignored.
            var alert = Shown;
            if (alert is null) return;
            if (name == AcknowledgeCommand) AcknowledgeRequested?.Invoke(alert);
            else if (name == OpenTargetCommand) OpenTargetRequested?.Invoke(alert);
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);
        // Called once here so the blade shows its empty state before any data arrives.
        ShowSelection();                            // the empty state shows before the first refresh
    }

    /// <summary>
    /// Forwards the assigned width (or, without one, the page's own) to the frame.
    /// </summary>
    public override void Layout()
    {
        // A CollapseWidth of zero or less means unset, and the page's own width is used.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
    }

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;
    public SegmentedControl Filter => _filter;

    /// <summary>
    /// A negative SelectedIndex (nothing chosen) is read as the first filter rather than an
    /// undefined enum value.
    /// </summary>
    public AlertFilter CurrentFilter => (AlertFilter)Math.Max(0, _filter.SelectedIndex);

    /// <summary>The row behind the current selection — a firing alert or an acknowledged one, since
    /// the grid shows whichever alerts the current filter returns.</summary>
    public Alert? Shown => _grid.SelectedItem as Alert;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var alerts = await _service.ListAsync(CurrentFilter, ct).ConfigureAwait(true);
        await FrameSwitch.SwitchTo(Ui);
        _rows = alerts;

        // Keep the row the operator is acting on. A refresh can come mid-look, and an
        // acknowledgement going through behind the data must not cost them their place. A row
        // that no longer exists (acknowledged away from the Firing filter) does clear the
        // selection, because the action would then be aimed at a row that is no longer shown.
        var selected = _grid.SelectedItem as Alert;
        // A selected alert missing from the new rows is dropped before the items are replaced, so
        // keep below is null for it.
        if (selected is not null && _rows.All(a => a.Id != selected.Id))
            _grid.SelectedItem = null;
        // Only the id is kept; the new list holds fresh instances, so the selection is re-found by
        // id after the rebuild.
        var keep = Shown?.Id;

        _grid.Items.Clear();
        foreach (var a in _rows) _grid.Items.Add(a);
        _grid.Refresh(); // items changed; reapply the filter

        // Restoring after Refresh matters: clearing and re-adding items can reset the grid's
        // selection.
        _grid.SelectedItem = keep is null ? null : _rows.FirstOrDefault(a => a.Id == keep);
        _grid.EmptyMessage = CurrentFilter == AlertFilter.Firing
            ? "Nothing is firing."
            : "No alerts match this filter.";
        _grid.FilteredEmptyMessage = "No alert matches the column filters.";

        _frame.ShowHeader("Alerts", Plural(_rows.Count));
        _foot.SelectedNoun = "selected";
        // Detail binds after the selection is restored, so the blade describes the row still
        // shown.
        await BindDetailAsync(ct).ConfigureAwait(true);
        Layout();
    }

    /// <summary>
    /// Shows the selected alert in the blade — what fired, where, since when, and the actions on it.
    /// </summary>
    public Task BindDetailAsync(CancellationToken ct = default)
    {
        ShowSelection();
        return Task.CompletedTask;
    }

    private void ShowSelection()
    {
        var alert = Shown;
        if (alert is null)
        {
            _frame.ShowBlade("Nothing selected", "", "Select an alert to see why it fired.");
            _frame.ShowSections(Array.Empty<(string, string)>());
            _frame.ShowActions(Array.Empty<(string, string, bool)>());
            _frame.ShowNotice(null, null);
            return;
        }

        _frame.ShowBlade(alert.Title, alert.Severity.ToString(), $"{alert.Target} · {alert.Raised:dd MMM HH:mm}");
        _frame.ShowSections(new[]
        {
            ("Severity", alert.Severity.ToString()),
            ("Target", alert.Target),
            ("Raised", alert.Raised.ToString("dd MMM HH:mm")),
            ("State", alert.Acknowledged ? "Acknowledged" : "Firing"),
            ("Why", alert.Why),
        });

        // Acknowledged alerts pass null title and message, so the notice shows only for firing
        // alerts.
        _frame.ShowNotice(
            alert.Acknowledged ? null : alert.Severity.ToString(),
            alert.Acknowledged ? null : alert.Why,
            alert.Severity switch
            {
                AlertSeverity.Critical => InfoBarSeverity.Error,
                AlertSeverity.Warning => InfoBarSeverity.Warning,
                _ => InfoBarSeverity.Informational,
            });

        _frame.ShowActions(new[]
        {
            (AcknowledgeCommand, alert.Acknowledged ? "Un-acknowledge" : "Acknowledge", true),
            (OpenTargetCommand, "Open", true),
        });
    }

    /// <summary>
    /// One alert is named in the singular; other counts use group separators, for example 1,234
    /// alerts.
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 alert" : $"{rows:N0} alerts";

    private void BuildColumns()
    {
        _grid.Columns.AddRange(new[]
        {
            new DataGridColumn { Id = "severity", Header = "", Width = GridLength.Pixels(88f), ValueSelector = o => ((Alert)o).Severity.ToString() },
            new DataGridColumn { Id = "title", Header = "Alert", Width = GridLength.Star(1.6f), MinWidth = 180, ValueSelector = o => ((Alert)o).Title },
            new DataGridColumn { Id = "target", Header = "Target", Width = GridLength.Star(1), MinWidth = 130, ValueSelector = o => ((Alert)o).Target },
            new DataGridColumn { Id = "raised", Header = "Raised", Width = GridLength.Pixels(120f), ValueSelector = o => ((Alert)o).Raised.ToString("dd MMM HH:mm") },
            new DataGridColumn { Id = "ack", Header = "State", Width = GridLength.Pixels(120f), ValueSelector = o => ((Alert)o).Acknowledged ? "Acknowledged" : "Firing" },
        });
    }
}
