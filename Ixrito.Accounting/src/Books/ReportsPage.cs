using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Books;

/// <summary>
/// Read a finished statement: one tab per statement, an accrual/cash basis,
/// a period, and — when the statement admits it — a comparative column. A figure
/// drills into its account.
/// </summary>
public sealed class ReportsPage : Panel, ICollapseAware
{
    const float Pad = 16, HeaderHeight = 44, RowHeight = 26, ControlHeight = 28, Gap = 8;

    /// <summary>A statement is a page, not a spreadsheet.</summary>
    public const float ReadingColumn = 860;

    /// <summary>Drill to an account's lines.</summary>
    public event Action<string>? DrillRequested;

    /// <summary>Fires when the statement, basis, period or comparative choice changes.</summary>
    public event Action? FilterChanged;

    readonly IAccountingHostServices _host;
    readonly ReportService _service;
    IReadOnlyList<string> _periods = [];
    /// <summary>
    /// Set while the period list is being refilled, so rebuilding the picker does not raise
    /// FilterChanged.
    /// </summary>
    bool _filling;
    float _collapseWidth;
    /// <inheritdoc/>
    public FrameDispatcher? Ui { get; set; }

    /// <inheritdoc/>
    public float CollapseWidth { get => _collapseWidth > 0f ? _collapseWidth : Bounds.Width; set => _collapseWidth = value; }

    /// <summary>The statement on screen, or <see langword="null"/> before one runs.</summary>
    public Report? Current { get; private set; }

    /// <summary>Why the comparative toggle is off for the statement shown.</summary>
    public string? ComparativeRule { get; private set; }

    /// <summary>The figure rows of the statement shown.</summary>
    public IReadOnlyList<Button> Figures => _figures;

    /// <summary>The basis line of the statement shown.</summary>
    public string BasisLine => _basisLine.Text;

    /// <summary>The statement the selected tab stands for.</summary>
    public ReportStatement SelectedStatement => (ReportStatement)Math.Max(0, Statements.SelectedIndex);

    /// <summary>The basis the segmented control stands for.</summary>
    public ReportBasis SelectedBasis => Basis.SelectedIndex == 1 ? ReportBasis.Cash : ReportBasis.Accrual;

    /// <summary>Whether the selected period has an earlier one to compare with.</summary>
    public bool HasPriorPeriod => Period.SelectedIndex >= 0 && Period.SelectedIndex < _periods.Count - 1;

    /// <summary>The statement tabs.</summary>
    public TabControl Statements { get; } = new();
    /// <summary>The statement period.</summary>
    public ComboBox Period { get; } = new();
    /// <summary>The accrual/cash choice.</summary>
    public SegmentedControl Basis { get; } = new();
    /// <summary>The comparative-period switch.</summary>
    public ToggleButton Comparative { get; } = new() { Text = "Compare" };
    /// <summary>Export the shown statement.</summary>
    public Button Export { get; } = new() { Text = "Export", Variant = ButtonVariant.Secondary };

    readonly TextBlock _basisLine = new() { FontSize = 11.5f };
    readonly List<Button> _figures = [];

    /// <summary>The statement shell is built once; it never leaves the visual tree.</summary>
    /// <param name="service">Computes the statement.</param>
    /// <param name="host">Announces exports and drill-downs.</param>
    public ReportsPage(ReportService service, IAccountingHostServices host)
    {
        _service = service;
        _host = host;

        Statements.Tabs.AddRange([
            new TabItem { Header = "Profit and loss", Content = new Panel() },
            new TabItem { Header = "Balance sheet", Content = new Panel() },
            new TabItem { Header = "Trial balance", Content = new Panel() }
        ]);
        Basis.Items.AddRange(["Accrual", "Cash"]);
        Basis.SelectedIndex = 0;

        Statements.SelectionChanged += _ => FilterChanged?.Invoke();
        Basis.SelectionChanged += _ => FilterChanged?.Invoke();
        Period.SelectionChanged += _ => { if (!_filling) FilterChanged?.Invoke(); };
        Comparative.CheckedChanged += _ => FilterChanged?.Invoke();
        Export.Clicked += () =>
        {
            var report = Current; if (report is null) return;
            _host.Notify($"Exported {ReportService.Export(report).Count} rows, basis line first.",
                AccountingNoticeSeverity.Success);
        };

        foreach (UiElement child in new UiElement[] { Statements, Period, Basis, Comparative, Export, _basisLine })
            Children.Add(child);
    }

    /// <summary>Fill the period picker, keeping the selection when it survives.</summary>
    /// <param name="periods">The periods that can be fetched.</param>
    public void SetPeriods(IReadOnlyList<AccountingPeriod> periods)
    {
        ArgumentNullException.ThrowIfNull(periods);
        var previous = Period.SelectedItem;
        _periods = [.. periods.Select(p => p.Label)];
        _filling = true;
        try
        {
            Period.Items.Clear();
            Period.Items.AddRange(_periods);
            // A previous selection that is gone gives -1, which Math.Max turns into the first
            // period; an empty list leaves nothing selected.
            var keep = previous is null ? 0 : Period.Items.IndexOf(previous);
            Period.SelectedIndex = Period.Items.Count == 0 ? -1 : Math.Max(0, keep);
        }
        finally { _filling = false; }
    }

    /// <summary>Re-run the statement the current filters ask for.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // With no period selected there is nothing to run, so the shown statement stays as it is.
        if (Period.SelectedItem is not { } period) return;
        var statement = SelectedStatement;
        var hasPrior = HasPriorPeriod;
        // Comparative is asked for only if it is switched on and the statement allows it now, so a
        // toggle left on from another tab does not request a comparison.
        var comparative = Comparative.IsChecked && ReportService.ComparativeState(statement, hasPrior).ComparativeAvailable;
        var report = await _service.RunAsync(statement, period, SelectedBasis, comparative, ct).ConfigureAwait(false);
        // The statement runs off the UI thread; Show has to run back on it, so Ui must be set.
        await FrameSwitch.SwitchTo(Ui!);
        Show(report, hasPrior);
    }

    /// <summary>Display a finished statement.</summary>
    /// <param name="report">The statement.</param>
    /// <param name="hasPriorPeriod">Lets the balance sheet decide whether to compare.</param>
    public void Show(Report report, bool hasPriorPeriod)
    {
        Current = report;
        _basisLine.Text = report.BasisLine;
        // The toggle is enabled or disabled from the statement actually shown, and its rule is
        // offered as the tooltip.
        var (enabled, rule) = ReportService.ComparativeState(report.Statement, hasPriorPeriod);
        Comparative.IsEnabled = enabled;
        ComparativeRule = rule;
        Comparative.Tooltip = rule;

        foreach (var figure in _figures) Children.Remove(figure);
        _figures.Clear();
        foreach (var line in report.Lines)
        {
            var figure = new Button
            {
                Text = $"{new string(' ', line.Depth * 3)}{line.Label}{new string(' ', 2)}{line.Amount:N2}",
                Variant = ButtonVariant.Outline, ContentAlignment = Alignment.CenterLeft,
                IsEnabled = line.IsDrillable
            };
            // Only drillable lines with an account code get a handler; the rest are shown
            // disabled.
            if (line.IsDrillable && line.AccountCode is { } code) figure.Clicked += () => Drill(code);
            _figures.Add(figure);
            Children.Add(figure);
        }
        Layout();
    }

    void Drill(string accountCode)
    {
        DrillRequested?.Invoke(accountCode);
        // DrillRequested still fires before the warning, so listeners hear of the drill even
        // though the journal view cannot be opened.
        _host.Notify("The journal cannot yet be opened for one account over a date range — that query is an open item in the design.", AccountingNoticeSeverity.Warning);
    }

    /// <inheritdoc/>
    public override void Layout()
    {
        var right = Bounds.Width;
        if (right <= 0 || Bounds.Height <= 0)
        {
            foreach (var child in Children) child.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }

        Statements.Arrange(SKRect.Create(Bounds.Left, Bounds.Top, right, 36));
        var y = Bounds.Top + 36 + 8;

        var left = Bounds.Left + Pad;
        // Here width is the right edge; controls are placed from the right, taking away each
        // control's width plus an 8 gap.
        var width = Bounds.Right - Pad;
        Export.Arrange(SKRect.Create(width - 96, y, 96, ControlHeight));
        width -= 104;
        Comparative.Arrange(SKRect.Create(width - 110, y, 110, ControlHeight));
        width -= 118;
        Period.Arrange(SKRect.Create(left, y, 150, ControlHeight));
        Basis.Arrange(SKRect.Create(left + 158, y, 180, ControlHeight));
        y += HeaderHeight;

        // Figures are capped at the reading width, so wide windows do not stretch the statement.
        var column = Math.Min(ReadingColumn, Math.Max(0, right - Pad * 2));
        _basisLine.Arrange(SKRect.Create(left, y, column, Pad)); y += Pad + 8;
        foreach (var figure in _figures)
        {
            // Figures that would reach into the bottom padding get an empty rect; y still
            // advances.
            figure.Arrange(y + RowHeight <= Bounds.Bottom - Pad
                ? SKRect.Create(left, y, column, RowHeight) : SKRect.Empty);
            y += RowHeight;
        }
        base.Layout();
    }
}
