using Ixrito.Communications.Application.Reporting;
using Ixrito.Communications.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Communications.Reporting;

/// <summary>
/// Reporting: the volume of work, per module, for a period.
///
/// One room: the period, the total, what was accepted and what bounced, and
/// the per-module breakdown.
/// </summary>
/// <remarks>
/// An empty period is labelled empty rather than blank, and a module with no
/// known outcomes shows an em-dash rather than a zero.
/// </remarks>
public sealed class ReportingPage : Grid, ICollapseAware
{
    /// <summary>The chart card's row height.</summary>
    public const float ChartRowHeight = 260f;
    /// <summary>The side cards' width.</summary>
    public const float SideCardWidth = 320f;
    public const float ChartHeight = 180f;
    /// <summary>One step below reading text.</summary>
    public const float LabelSize = 11f;
    /// <summary>Reading text size.</summary>
    public const float BodySize = 12.5f;

    public const string FailuresNotClassified =
        "Failure reasons are not classified yet. The message log's Failed filter " +
        "lists every failed message.";

    public const string GridNote =
        "Bounce rate is bounced over accepted for the period, not over attempted. " +
        "A module that queues a bad address twice appears twice.";

    private readonly MainViewFrame _frame;
    private readonly SegmentedControl _period;
    private readonly Ixrito.Charts.BarChart _volume;
    private readonly DataGrid _grid;
    private readonly TextBlock _empty;
    private readonly FootStrip _foot;
    private readonly Grid _filterStrip;
    private readonly Grid _content;

    public ReportingPage()
    {
        // Segment order follows ReportPeriod's: Week, Month, Quarter.
        _period = new SegmentedControl();
        _period.Items.AddRange(["Week", "Month", "Quarter"]);
        _period.SelectedIndex = 0;
        _period.SelectionChanged += OnPeriodSelected;

        _volume = new Ixrito.Charts.BarChart();
        _grid = new DataGrid { WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star, Bounds = SKRect.Create(0, 0, 100, 100) };
        _grid.Columns.Add(Column("module", "Module", GridLength.Star(), m => m.Module, SKTextAlign.Left));
        _grid.Columns.Add(Column("accepted", "Accepted", GridLength.Pixels(100), m => $"{m.Accepted:N0}"));
        _grid.Columns.Add(Column("delivered", "Delivered", GridLength.Pixels(100), m => $"{m.Delivered:N0}"));
        _grid.Columns.Add(Column("bounced", "Bounced", GridLength.Pixels(100), m => $"{m.Bounced:N0}"));
        _grid.Columns.Add(Column("failed", "Failed", GridLength.Pixels(90), m => $"{m.Failed:N0}"));
        // No known outcome shows an em-dash rather than a zero.
        _grid.Columns.Add(Column("bounceRate", "Bounce rate", GridLength.Pixels(110), m => m.BounceRate is { } rate ? $"{100.0 * rate:0.00}%" : "—"));
        _grid.Columns.Add(Column("median", "Median latency", GridLength.Pixels(140), m => m.MedianLatency is { } l ? $"{l.TotalMilliseconds:N0} ms" : "—"));
        _empty = new TextBlock { FontSize = BodySize, IsVisible = false };
        _foot = new FootStrip { Bounds = SKRect.Create(0, 0, 0, FootStrip.Height) };

        _filterStrip = new Grid { ColumnSpacing = 8, PaddingHorizontal = 16, RowSpacing = 0 };
        _filterStrip.Rows.Add(GridLength.Star());
        _filterStrip.Columns.AddRange([GridLength.Star(), GridLength.Pixels(260)]);
        _filterStrip.Add(_period, 0, 1);

        // The chart beside the failures card, then the per-module grid with its note below.
        Grid list = new() { RowSpacing = 0, ColumnSpacing = 0 };
        list.Rows.AddRange([GridLength.Star(), GridLength.Auto]);
        list.Columns.Add(GridLength.Star());
        list.Add(_grid, 0, 0);
        list.Add(_empty, 0, 0);
        list.Add(new TextBlock { FontSize = LabelSize, Text = GridNote }, 1, 0);

        _content = new Grid { RowSpacing = 12, ColumnSpacing = 12, PaddingHorizontal = 16 };
        _content.Rows.AddRange([GridLength.Pixels(ChartRowHeight), GridLength.Star()]);
        _content.Columns.AddRange([GridLength.Star(), GridLength.Pixels(SideCardWidth)]);
        _content.Add(ChartCard("Accepted and bounced, by module", _volume), 0, 0);
        _content.Add(ChartCard("Failures", new TextBlock { FontSize = BodySize, Text = FailuresNotClassified }), 0, 1);
        _content.Add(list, 1, 0, 1, 2);

        _frame = MainViewFrame.Build(_content, _foot, _filterStrip);
        _foot.Grid = _grid;
        _frame.HidePrimary();
        // A report has no record to open: the list takes the full width.
        _frame.NoBlade();

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(_frame.Root, 0, 0);
        // Opens labelled rather than blank until the first report arrives.
        Show(new Report(Period, []));
    }

    /// <summary>
    /// A selection of -1, meaning none, reads as period 0.
    /// </summary>
    public ReportPeriod Period => (ReportPeriod)Math.Max(0, _period.SelectedIndex);
    public event Action<ReportPeriod>? PeriodChanged;

    public MainViewFrame Frame => _frame;
    public SegmentedControl PeriodSelector => _period;
    public Ixrito.Charts.BarChart Volume => _volume;
    public DataGrid Grid => _grid;
    internal TextBlock Empty => _empty;

    public Report? Report { get; private set; }

    public float CollapseWidth { get; set; }

    // A collapse width, when set, stands in for the page's own width.
    public override void Layout()
    {
        // A collapse width of zero or below means none is set, and the page's own width is used.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
    }

    /// <summary>Routes a report from the application layer into the page's
    /// components.</summary>
    public void Show(Report report)
    {
        ArgumentNullException.ThrowIfNull(report);
        Report = report;
        _frame.ShowHeader("Reporting", report.Subhead, "");
        // Gives "1 module" for one and "N modules" for anything else, including zero.
        _foot.Text = $"{report.Modules.Count:N0} module{(report.Modules.Count == 1 ? "" : "s")} sent in this period";

        // The grid is cleared and refilled, so Show can be called again for a new period.
        _grid.Items.Clear();
        foreach (var module in report.Modules)
            _grid.Items.Add(module);

        _volume.Series.Clear();
        // The two kinds of work a module can do, per module, so the chart
        // answers "who sends, and who bounces" at once.
        var accepted = new Ixrito.Charts.ChartSeries { Name = "Accepted" };
        var bounced = new Ixrito.Charts.ChartSeries { Name = "Bounced" };
        // Both series use the same module order, so each module's accepted and bounced bars line
        // up on one label.
        accepted.SetPoints(report.Modules.Select(m => new Ixrito.Charts.ChartPoint(m.Module, m.Accepted)));
        bounced.SetPoints(report.Modules.Select(m => new Ixrito.Charts.ChartPoint(m.Module, m.Bounced)));
        _volume.Series.Add(accepted);
        _volume.Series.Add(bounced);
        _volume.Refresh();

        // The text is always set but only shown when there are no modules. The grid is hidden in
        // that case, so the message replaces it.
        _empty.Text = $"Nothing was accepted {Ixrito.Communications.Application.Reporting.Report.Label(report.Period).ToLowerInvariant()}.";
        _empty.IsVisible = report.Modules.Count == 0;
        _grid.IsVisible = report.Modules.Count > 0;
    }

    /// <summary>A titled chart card.</summary>
    private static Card ChartCard(string title, UiElement body)
    {
        Grid grid = new() { RowSpacing = 8f, ColumnSpacing = 0 };
        grid.Columns.Add(GridLength.Star());
        grid.Rows.AddRange([GridLength.Auto, GridLength.Star()]);
        grid.Add(SectionLabel(title), 0, 0);
        grid.Add(body, 1, 0);
        return new Card { Children = { grid } };
    }

    private static Label SectionLabel(string text) =>
        new() { Text = text, FontSize = LabelSize, Bold = true, AutoSize = true };

    private static DataGridColumn Column(
        string id, string header, GridLength width, Func<ModuleReport, string> value,
        SKTextAlign align = SKTextAlign.Right) => new()
        {
            Id = id,
            Header = header,
            Width = width,
            TextAlign = align,
            ValueSelector = row => value((ModuleReport)row),
        };

    /// <summary>
    /// The index is cast straight to ReportPeriod, so segment order must match the enum's order.
    /// </summary>
    private void OnPeriodSelected(int index) => PeriodChanged?.Invoke((ReportPeriod)index);
}
