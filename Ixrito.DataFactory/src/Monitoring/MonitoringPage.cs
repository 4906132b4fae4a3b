/*
 * Builds the monitoring panel: a five-cell summary strip sits above a tab control with a live
 * feed, a runs grid, a data freshness grid and two text-only tabs for agent and referral activity.
 * RefreshAsync gets the strip, runs, freshness and live entries from MonitoringService, then
 * switches to the Ui dispatcher before it writes any control. Layout puts the strip in three or
 * five columns depending on CollapseWidth, gives the tab control the rest of the height, and
 * stacks the feed lines inside the live panel. Activating a row in the runs grid raises
 * OpenRunRequested with that run.
 */
using Ixrito.DataFactory.Application.Monitoring;
using SkiaSharp;

namespace Ixrito.DataFactory.Monitoring;

/// <summary>Monitoring: one strip over five tabs. Runs is the working
/// surface — there you look at what happened and open a run — Live is the feed of what is going on, Data answers
/// whether each dataset is fresh, and Agent and Referrals show their own activity.</summary>
public sealed class MonitoringPage : Panel, ICollapseAware
{
    /// <summary>
    /// Pad is the outer margin and StripH the height kept for each strip row. Gap separates cells
    /// and rows, and TabH is the tab header height used to place the agent and referral text.
    /// </summary>
    private const float Pad = 12, StripH = 64, TabH = 34, Gap = 8;

    /// <summary>
    /// A CollapseWidth under this puts three cells on each row, so the five cells wrap onto two
    /// rows.
    /// </summary>
    public const float StripTwoRowsBelow = 900;

    private readonly MonitoringService _service;
    private float _collapseWidth;

    private readonly List<(TextBlock Label, TextBlock Value)> _cells = [];
    private readonly TabControl _tabs = new();
    private readonly DataGrid _runs = new();
    private readonly DataGrid _data = new();
    private readonly Panel _live = new();
    private readonly List<TextBlock> _feed = [];
    private readonly TextBlock _agent = new() { FontSize = 12.5f, Text = "No agent activity in this window." };
    private readonly TextBlock _referrals = new() { FontSize = 12.5f, Text = "No referrals in this window." };

    /// <summary>Open a run to look at it.</summary>
    public event Action<RunSummary>? OpenRunRequested;

    public TabControl Tabs => _tabs;
    public DataGrid Runs => _runs;
    public DataGrid Data => _data;

    public FrameDispatcher? Ui { get; set; }
    public float CollapseWidth
    {
        // A collapse width of zero or less means none was set, so the page's own width is used.
        get => _collapseWidth > 0 ? _collapseWidth : Bounds.Width;
        set => _collapseWidth = value;
    }

    public IReadOnlyList<string> LiveLines => _feed.Select(b => b.Text).ToList();

    public MonitoringPage(MonitoringService service)
    {
        _service = service;

        // The five cells match indexes 0 to 4 in RefreshAsync's Set calls, which index _cells
        // directly.
        for (var i = 0; i < 5; i++)
        {
            var label = new TextBlock { FontSize = 11f, Bold = true };
            var value = new TextBlock { FontSize = 20f };
            _cells.Add((label, value));
            Children.Add(label);
            Children.Add(value);
        }

        foreach (var grid in new[] { _runs, _data })
        {
            grid.RowHeight = 30f;
            grid.CanFilter = false;
            grid.ShowColumnChooser = false;
        }

        Panel agent = new();
        agent.Children.Add(_agent);
        Panel referrals = new();
        referrals.Children.Add(_referrals);

        // ShowTab looks tabs up by exact header text, so callers must pass these strings.
        _tabs.Tabs.AddRange([
            new TabItem { Header = "Live", Content = _live },
            new TabItem { Header = "Runs", Content = _runs },
            new TabItem { Header = "Data", Content = _data },
            new TabItem { Header = "Agent", Content = agent },
            new TabItem { Header = "Referrals", Content = referrals }
        ]);

        // Items that are not RunSummary are ignored.
        _runs.RowActivated += item => { if (item is RunSummary run) OpenRunRequested?.Invoke(run); };
        // Relayout on each tab switch so the newly shown content and the feed lines get arranged.
        _tabs.SelectionChanged += _ => Layout();
        Children.Add(_tabs);

        _runs.Columns.AddRange(
        [
            new DataGridColumn { Id = "pipeline", Header = "Pipeline", Width = GridLength.Star(1.4f), MinWidth = 150, ValueSelector = o => ((RunSummary)o).PipelineId },
            new DataGridColumn { Id = "trigger", Header = "Trigger", Width = GridLength.Pixels(130), ValueSelector = o => ((RunSummary)o).StartedBy },
            new DataGridColumn { Id = "state", Header = "State", Width = GridLength.Pixels(110), ValueSelector = o => ((RunSummary)o).State.ToString() },
            new DataGridColumn { Id = "started", Header = "Started", Width = GridLength.Pixels(130), ValueSelector = o => ((RunSummary)o).Started.ToString("dd MMM HH:mm") },
            new DataGridColumn { Id = "duration", Header = "Duration", Width = GridLength.Pixels(100), ValueSelector = o => Format(((RunSummary)o).Duration) },
            new DataGridColumn { Id = "rows", Header = "Rows", Width = GridLength.Pixels(100), ValueSelector = o => ((RunSummary)o).RowsMoved.ToString("N0") }
        ]);
        _data.Columns.AddRange(
        [
            new DataGridColumn { Id = "dataset", Header = "Dataset", Width = GridLength.Star(1.4f), MinWidth = 150, ValueSelector = o => ((DataFreshness)o).DatasetId },
            new DataGridColumn { Id = "age", Header = "Age", Width = GridLength.Pixels(110), ValueSelector = o => Format(((DataFreshness)o).Age) },
            new DataGridColumn { Id = "cadence", Header = "Cadence", Width = GridLength.Pixels(110), ValueSelector = o => Format(((DataFreshness)o).Cadence) },
            new DataGridColumn { Id = "verdict", Header = "Freshness", Width = GridLength.Pixels(110), ValueSelector = o => ((DataFreshness)o).Verdict }
        ]);
    }

    /// <summary>Select the tab with this header; false when there is none.</summary>
    public bool ShowTab(string name)
    {
        // If several tabs share a header, the first one wins.
        var i = _tabs.Tabs.FindIndex(t => t.Header == name);
        if (i < 0) return false;
        _tabs.SelectedIndex = i;
        Layout();
        return true;
    }

    /// <summary>Reload the strip, the grids and the live feed.</summary>
    public async Task RefreshAsync(int servicesReachable, int servicesTotal, CancellationToken ct = default)
    {
        // Because of ConfigureAwait(false), the calls may resume off the UI context, so no control
        // is touched until SwitchTo(Ui).
        var strip = await _service.StripAsync(servicesReachable, servicesTotal, ct).ConfigureAwait(false);
        var runs = await _service.RunsAsync(ct).ConfigureAwait(false);
        var freshness = await _service.FreshnessAsync(ct).ConfigureAwait(false);
        var live = await _service.LiveAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);

        Set(0, "RUNS TODAY", strip.RunsToday.ToString());
        Set(1, "ROWS MOVED", strip.RowsMoved.ToString("N0"));
        Set(2, "FAILURES", strip.Failures.ToString());
        Set(3, "SERVICES", $"{strip.ServicesReachable}/{strip.ServicesTotal}");
        // The stale count comes from the freshness list, not from the strip.
        Set(4, "DATASETS STALE", freshness.Count(f => f.IsStale).ToString());

        _runs.Items.Clear();
        // Newest run first.
        foreach (var r in runs.OrderByDescending(r => r.Started)) _runs.Items.Add(r);
        _runs.Refresh();

        _data.Items.Clear();
        foreach (var f in freshness) _data.Items.Add(f);
        _data.Refresh();

        // Only the feed blocks added earlier are removed, so any other children of the live panel
        // stay.
        foreach (var b in _feed) _live.Children.Remove(b);
        _feed.Clear();
        foreach (var e in live)
        {
            // An entry at 14:05 renders as "14:05", actor and text, with three spaces between each
            // part.
            var b = new TextBlock { FontSize = 12.5f, Text = $"{e.At:HH:mm}   {e.Actor}   {e.Text}" };
            _feed.Add(b);
            _live.Children.Add(b);
        }

        Layout();
    }

    private void Set(int i, string label, string value)
    {
        _cells[i].Label.Text = label;
        _cells[i].Value.Text = value;
    }

    /// <summary>
    /// A null span gives "—". 1:30:05 gives "1h 30m", 90 seconds gives "1m 30s" and 45 seconds
    /// gives "45s".
    /// </summary>
    private static string Format(TimeSpan? t) => t is null ? "—"
        : t.Value.TotalHours >= 1 ? $"{(int)t.Value.TotalHours}h {t.Value.Minutes:00}m"
        : t.Value.TotalMinutes >= 1 ? $"{(int)t.Value.TotalMinutes}m {t.Value.Seconds:00}s"
        : $"{t.Value.Seconds}s";

    public override void Layout()
    {
        var x = Bounds.Left + Pad;
        var w = Math.Max(0, Bounds.Width - Pad * 2);
        var y = Bounds.Top + Pad;

        // With w = 800 and five per row, each cell is (800 − 4×8)/5 = 153.6 wide. With three per
        // row, cells 3 and 4 go to row 1, in columns 0 and 1.
        var per = CollapseWidth < StripTwoRowsBelow ? 3 : 5;
        var cell = Math.Max(0f, (w - Gap * (per - 1)) / per);
        for (var i = 0; i < _cells.Count; i++)
        {
            var col = i % per;
            var row = i / per;
            var cx = x + col * (cell + Gap);
            var cy = y + row * (StripH + Gap);
            _cells[i].Label.Arrange(SKRect.Create(cx, cy, cell, 14));
            // The 14-high label and the 26-high value starting 18 down both fit within StripH.
            _cells[i].Value.Arrange(SKRect.Create(cx, cy + 18, cell, 26));
        }

        // Five cells at five per row add one row (72). At three per row they add Ceiling(5/3) = 2
        // rows (144).
        y += (StripH + Gap) * MathF.Ceiling(_cells.Count / (float)per);
        // The tab control spans the full width, without Pad, and its height is clamped at zero
        // when the strip fills the page.
        _tabs.Arrange(SKRect.Create(Bounds.Left, y, Bounds.Width, Math.Max(0, Bounds.Bottom - y)));

        // Feed lines are 26 high and stack down from the live panel's top plus Pad.
        var fY = _live.Bounds.Top + Pad;
        foreach (var b in _feed)
        {
            b.Arrange(SKRect.Create(_live.Bounds.Left + Pad, fY, Math.Max(0, _live.Bounds.Width - Pad * 2), 26));
            fY += 26;
        }

        // Agent and referrals share one rectangle just below the tab headers, since each lives in
        // its own tab.
        _agent.Arrange(SKRect.Create(Bounds.Left + Pad, _tabs.Bounds.Top + TabH + Pad, w, 22));
        _referrals.Arrange(SKRect.Create(Bounds.Left + Pad, _tabs.Bounds.Top + TabH + Pad, w, 22));
        base.Layout();
    }
}
