using Ixrito.Markup;
using Ixrito.Monitor.Application;
using Ixrito.Monitor.Shared;

namespace Ixrito.Monitor.Overview;

/// <summary>
/// Overview: the critical count, the open total and the per-tile counts from the
/// open-window rollup.
/// </summary>
public sealed class OverviewPage : Grid, ICollapseAware
{
    private readonly WorkbenchFrame _frame;
    private readonly OverviewSurface _surface = new();
    private readonly Panel _footStrip = new(); // [All faults]
    private readonly Button _allFaults = new() { Text = "All faults" };

    public OverviewPage()
    {
        // The page only forwards the surface's filter change, so subscribers attach to the page
        // and never see the surface.
        _surface.AppFilterChanged += app => AppFilterChanged?.Invoke(app);
        // The button always asks with null, meaning every app, whatever the current filter.
        _allFaults.Clicked += () => FaultsRequested?.Invoke(null);
        _footStrip.Children.Add(_allFaults);
        // The surface and foot strip must exist before the frame is built around them, and the
        // button must already be in the strip.
        _frame = WorkbenchFrame.Build(_surface, foot: _footStrip);
        RowSpacing = 0f;
        ColumnSpacing = 0f;
        // One star row and column make the frame fill the whole page.
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(_frame.Root, 0, 0);
    }

    public WorkbenchFrame Frame => _frame;

    /// <summary>The app filter changed; "" is every app.</summary>
    public event Action<string>? AppFilterChanged;

    /// <summary>[All faults] was clicked; null is every app.</summary>
    public event Action<string?>? FaultsRequested;

    public float CollapseWidth { get; set; }

    /// <summary>The last rollup the page rendered (the surface keeps the numbers).</summary>
    public FaultCounts Counts => _surface.Counts;

    /// <summary>The app filter's current value.</summary>
    public string SelectedApp => _surface.SelectedApp;

    /// <summary>The critical band.</summary>
    public Card CriticalCard => _surface.CriticalCard;

    /// <summary>The critical band's three parts, for tests.</summary>
    public (UiElement Figure, UiElement Word, UiElement Phrase) CriticalPartsForTest => _surface.CriticalPartsForTest;

    /// <summary>[All faults].</summary>
    public Button AllFaults => _allFaults;

    /// <summary>The surface's tiles.</summary>
    internal IReadOnlyList<Card> Tiles => _surface.Tiles;

    /// <summary>The per-app rows the selected app filters.</summary>
    internal IReadOnlyList<TextBlock> AppRows => _surface.AppRows;

    /// <summary>The app filter's items.</summary>
    internal IReadOnlyList<string> AppFilterItems => _surface.AppFilterItems;

    /// <summary>The recent-days labels.</summary>
    internal IReadOnlyList<TextBlock> DayLabels => _surface.DayLabels;

    /// <summary>The apps present in the open window fill the app filter.</summary>
    public void ShowApps(IReadOnlyList<string> apps) => _surface.ShowApps(apps);

    /// <summary>Paint from the last refresh's rollup.</summary>
    public void Show(FaultCounts counts)
    {
        _surface.Show(counts);
        // The header is rebuilt from the same rollup the surface just painted, so the two always
        // agree; N0 puts group separators in the counts, e.g. 12,345.
        _frame.ShowHeader("Overview", $"{counts.Open.Total:N0} open · {counts.Open.Critical:N0} critical · {counts.ByApp.Count:N0} apps");
    }

    /// <summary>The hero and tile strings, as the surface builds them.</summary>
    internal static IReadOnlyList<(string Label, string Figure, string Phrase)> Figures(FaultCounts c) =>
        OverviewSurface.Figures(c);

    /// <summary>
    /// Collapse on the collapse width when set, else on the page's own width; the
    /// [All faults] button sits in the foot strip.
    /// </summary>
    public override void Layout()
    {
        // Zero or less means unset, and the page's own width decides the collapse instead.
        var page = CollapseWidth > 0f ? CollapseWidth : Bounds.Width;
        _surface.CollapseWidth = page;
        _frame.Frame.ApplyWidth(page);
        // The strip's bounds come from the previous pass, since base.Layout runs last; on the
        // first pass they are empty and so is the button.
        var strip = _footStrip.Bounds;
        // The button is a fixed 110 by 26, 16 in from the strip's left and 1 below its top.
        _allFaults.Arrange(strip.Width > 0f
            ? SkiaSharp.SKRect.Create(strip.Left + 16f, strip.Top + 1f, 110f, 26f)
            : SkiaSharp.SKRect.Empty);
        base.Layout();
    }
}
