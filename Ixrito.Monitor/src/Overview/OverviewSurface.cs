using Ixrito.Monitor.Application;
using Ixrito.Monitor.Shared;
using SkiaSharp;

namespace Ixrito.Monitor.Overview;

/// <summary>
/// The Overview's body, drawn from one <see cref="FaultCounts"/> rollup: the critical band, a tile
/// per other figure, the new faults of each recent day, and a row per application with the
/// application filter above them. Two columns (main 1.6 times the side) once the content is
/// <see cref="MonitorMetrics.TwoColumns"/> wide, else the side column sits under the main one.
/// </summary>
public sealed class OverviewSurface : Panel, ICollapseAware
{
    /// <summary>The first entry of the application filter: every app.</summary>
    public const string AllApps = "All apps";

    private const float BandHeight = 96f, TileHeight = 92f, TileMinimum = 120f, ChartHeight = 110f,
        CaptionHeight = 18f, DayLabelHeight = 16f, FilterHeight = 28f, AppRowHeight = 40f;

    private readonly Card _critical = new() { Elevated = false };
    private readonly Band _criticalBand = new(MonitorMetrics.CriticalFigure, beside: true);
    private readonly List<Card> _tiles = [];
    private readonly TextBlock _daysCaption = new() { FontSize = 12f, Bold = true, Text = "New faults by day" };
    private readonly List<LevelBar> _dayBars = [];
    private readonly List<TextBlock> _dayLabels = [];
    private readonly TextBlock _appsCaption = new() { FontSize = 12f, Bold = true, Text = "Applications" };
    private readonly ComboBox _appFilter = new();
    private readonly TextBlock _appsEmpty = new() { FontSize = 12.5f, Text = "No application has an open fault." };
    private readonly List<(string App, LevelDot Dot, TextBlock Text, LevelBar Share)> _apps = [];
    private bool _fillingApps;

    public OverviewSurface()
    {
        _critical.Children.Add(_criticalBand);
        _appFilter.Items.Add(AllApps);
        _appFilter.SelectedIndex = 0;
        _appFilter.SelectionChanged += _ =>
        {
            // A refill of the list keeps the choice; only a choice of the visitor's is reported.
            if (_fillingApps) return;
            ShowAppRows();
            AppFilterChanged?.Invoke(SelectedApp);
        };

        Children.Add(_critical);
        Children.Add(_daysCaption);
        Children.Add(_appsCaption);
        Children.Add(_appFilter);
        Children.Add(_appsEmpty);
        Show(FaultCounts.Empty);
    }

    /// <summary>The app filter changed; "" is every app.</summary>
    public event Action<string>? AppFilterChanged;

    /// <summary>The page width the columns decide on; 0 or less is the surface's own width.</summary>
    public float CollapseWidth { get; set; }

    /// <summary>The rollup last shown.</summary>
    public FaultCounts Counts { get; private set; } = FaultCounts.Empty;

    /// <summary>The app filter's current value; "" is every app.</summary>
    public string SelectedApp => _appFilter.SelectedIndex > 0 ? _appFilter.SelectedItem ?? "" : "";

    /// <summary>The critical band.</summary>
    public Card CriticalCard => _critical;

    /// <summary>The critical band's figure, word and phrase.</summary>
    public (UiElement Figure, UiElement Word, UiElement Phrase) CriticalPartsForTest =>
        (_criticalBand.Figure, _criticalBand.Word, _criticalBand.Phrase);

    /// <summary>The tiles after the critical band, in <see cref="Figures"/> order.</summary>
    public IReadOnlyList<Card> Tiles => _tiles;

    /// <summary>The per-app rows the selected app leaves shown.</summary>
    public IReadOnlyList<TextBlock> AppRows =>
        _apps.Where(a => SelectedApp.Length == 0 || a.App == SelectedApp).Select(a => a.Text).ToList();

    /// <summary>The app filter's items.</summary>
    public IReadOnlyList<string> AppFilterItems => _appFilter.Items;

    /// <summary>The recent-days labels, oldest first.</summary>
    public IReadOnlyList<TextBlock> DayLabels => _dayLabels;

    /// <summary>The app filter's choices, keeping the chosen app where it is still there.</summary>
    public void ShowApps(IReadOnlyList<string> apps)
    {
        ArgumentNullException.ThrowIfNull(apps);
        var kept = SelectedApp;
        _fillingApps = true;
        try
        {
            _appFilter.Items.Clear();
            _appFilter.Items.Add(AllApps);
            _appFilter.Items.AddRange(apps);
            var reselect = kept.Length == 0 ? -1 : _appFilter.Items.IndexOf(kept);
            _appFilter.SelectedIndex = reselect < 0 ? 0 : reselect;
        }
        finally
        {
            _fillingApps = false;
        }
        ShowAppRows();
        if (SelectedApp != kept) AppFilterChanged?.Invoke(SelectedApp);
    }

    /// <summary>
    /// The label, figure and phrase of the critical band (first) and of each tile after it.
    /// </summary>
    public static IReadOnlyList<(string Label, string Figure, string Phrase)> Figures(FaultCounts c)
    {
        ArgumentNullException.ThrowIfNull(c);
        return
        [
            ("critical", $"{c.Open.Critical:N0}", c.Open.Critical == 0 ? "Nothing critical is open." : "open — look at these first"),
            ("Errors", $"{c.Open.Error:N0}", "open"),
            ("Warnings", $"{c.Open.Warning:N0}", "open"),
            ("New", $"{c.NewSince:N0}", "first seen this week"),
            ("Arriving", $"{c.ArrivingSince:N0}", "seen in the last hour"),
            ("Awaiting", $"{c.AwaitingAcknowledgement:N0}", "acknowledgement"),
        ];
    }

    /// <summary>Paints <paramref name="counts"/>: band, tiles, days and application rows.</summary>
    public void Show(FaultCounts counts)
    {
        ArgumentNullException.ThrowIfNull(counts);
        Counts = counts;
        var figures = Figures(counts);

        var theme = Theme.Current;
        _criticalBand.Show(figures[0]);
        _criticalBand.Figure.Color = counts.Open.Critical > 0 ? theme.Color.StatusFail : theme.Color.Text;
        _critical.BorderColor = counts.Open.Critical > 0 ? theme.Color.StatusFail : null;

        while (_tiles.Count < figures.Count - 1)
        {
            var tile = new Card { Elevated = false, PaddingX = 12, PaddingY = 10 };
            tile.Children.Add(new Band(MonitorMetrics.TileFigure, beside: false));
            _tiles.Add(tile);
            Children.Add(tile);
        }
        for (var i = 1; i < figures.Count; i++) ((Band)_tiles[i - 1].Children[0]).Show(figures[i]);

        foreach (var bar in _dayBars) Children.Remove(bar);
        foreach (var label in _dayLabels) Children.Remove(label);
        _dayBars.Clear();
        _dayLabels.Clear();
        foreach (var day in counts.NewByDay)
        {
            var bar = new LevelBar { Vertical = true, Level = day.New.Worst ?? FaultLevel.Warning };
            var label = new TextBlock { FontSize = 11f, Text = day.Day.ToString("ddd d"), TextAlignment = Alignment.Center };
            _dayBars.Add(bar);
            _dayLabels.Add(label);
            Children.Add(bar);
            Children.Add(label);
        }

        foreach (var (_, dot, text, share) in _apps)
        {
            Children.Remove(dot);
            Children.Remove(text);
            Children.Remove(share);
        }
        _apps.Clear();
        var total = Math.Max(1, counts.Open.Total);
        foreach (var app in counts.ByApp)
        {
            var level = app.Open.Worst ?? FaultLevel.Warning;
            var row = (app.App,
                new LevelDot(level),
                new TextBlock
                {
                    FontSize = 12.5f,
                    Text = $"{app.App}  ·  {app.Open.Total:N0} open · {app.Open.Critical:N0} critical · {app.Open.Error:N0} error · {app.Open.Warning:N0} warning",
                },
                new LevelBar { Level = level, Share = app.Open.Total / (float)total });
            _apps.Add(row);
            Children.Add(row.Item2);
            Children.Add(row.Item3);
            Children.Add(row.Item4);
        }
        ShowAppRows();
    }

    private void ShowAppRows()
    {
        foreach (var (app, dot, text, share) in _apps)
            dot.IsVisible = text.IsVisible = share.IsVisible = SelectedApp.Length == 0 || app == SelectedApp;
        _appsEmpty.IsVisible = !_apps.Any(a => a.Text.IsVisible);
    }

    public override void Layout()
    {
        if (Bounds.Width <= 0f || Bounds.Height <= 0f)
        {
            foreach (var child in Children) child.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }

        const float pad = MonitorMetrics.Pad, gap = MonitorMetrics.Gap;
        var page = CollapseWidth > 0f ? Math.Min(CollapseWidth, Bounds.Width) : Bounds.Width;
        var content = Math.Max(0f, page - pad * 2f);
        var two = MonitorMetrics.TwoColumns(content);
        var side = two ? Math.Max(MonitorMetrics.SideMinimum, (content - gap) / (1f + MonitorMetrics.MainShare)) : content;
        var main = two ? content - gap - side : content;
        var x = Bounds.Left + pad;
        var y = Bounds.Top + pad;

        _critical.Arrange(SKRect.Create(x, y, main, BandHeight));
        y += BandHeight + gap;

        // As many tiles a row as fit at their minimum width, the row shared out evenly.
        var perRow = Math.Clamp((int)((main + gap) / (TileMinimum + gap)), 1, Math.Max(1, _tiles.Count));
        var tileWidth = (main - gap * (perRow - 1)) / perRow;
        for (var i = 0; i < _tiles.Count; i++)
        {
            var row = i / perRow;
            var col = i % perRow;
            _tiles[i].Arrange(SKRect.Create(x + col * (tileWidth + gap), y + row * (TileHeight + gap), tileWidth, TileHeight));
        }
        var tileRows = (_tiles.Count + perRow - 1) / perRow;
        y += tileRows * (TileHeight + gap);

        _daysCaption.Arrange(SKRect.Create(x, y, main, CaptionHeight));
        y += CaptionHeight + 6f;
        if (_dayBars.Count > 0)
        {
            var slot = main / _dayBars.Count;
            var barWidth = Math.Min(28f, slot * 0.6f);
            var most = Math.Max(1, Counts.NewByDay.Max(d => d.New.Total));
            for (var i = 0; i < _dayBars.Count; i++)
            {
                var n = Counts.NewByDay[i].New.Total;
                // A day with nothing new still shows a stub, so the row reads as days.
                var height = n == 0 ? MonitorMetrics.EmptyDayStub : Math.Max(MonitorMetrics.EmptyDayStub, ChartHeight * n / most);
                var left = x + i * slot + (slot - barWidth) / 2f;
                _dayBars[i].Arrange(SKRect.Create(left, y + ChartHeight - height, barWidth, height));
                _dayLabels[i].Arrange(SKRect.Create(x + i * slot, y + ChartHeight + 4f, slot, DayLabelHeight));
            }
        }
        y += ChartHeight + 4f + DayLabelHeight + gap;

        // The side column: beside the main one when two fit, else under it.
        var sx = two ? x + main + gap : x;
        var sy = two ? Bounds.Top + pad : y;
        _appsCaption.Arrange(SKRect.Create(sx, sy, side, CaptionHeight));
        sy += CaptionHeight + 6f;
        _appFilter.Arrange(SKRect.Create(sx, sy, Math.Min(side, 220f), FilterHeight));
        sy += FilterHeight + 10f;
        _appsEmpty.Arrange(_appsEmpty.IsVisible ? SKRect.Create(sx, sy, side, CaptionHeight) : SKRect.Empty);
        foreach (var (_, dot, text, share) in _apps)
        {
            if (!text.IsVisible)
            {
                dot.Arrange(SKRect.Empty);
                text.Arrange(SKRect.Empty);
                share.Arrange(SKRect.Empty);
                continue;
            }
            dot.Arrange(SKRect.Create(sx, sy + 2f, MonitorMetrics.DotRadius * 2f, 16f));
            text.Arrange(SKRect.Create(sx + MonitorMetrics.DotRadius * 2f + 8f, sy, Math.Max(0f, side - MonitorMetrics.DotRadius * 2f - 8f), 20f));
            share.Arrange(SKRect.Create(sx, sy + 26f, side, MonitorMetrics.LevelBar));
            sy += AppRowHeight;
        }

        base.Layout();
    }

    /// <summary>A figure with its word beside it (or above it, in a narrow tile) and a phrase under
    /// both.</summary>
    private sealed class Band : Panel
    {
        private readonly float _figureSize;
        private readonly bool _beside;

        public Band(float figureSize, bool beside)
        {
            _figureSize = figureSize;
            _beside = beside;
            Figure.FontSize = figureSize;
            Children.Add(Figure);
            Children.Add(Word);
            Children.Add(Phrase);
        }

        public TextBlock Figure { get; } = new() { Bold = true };
        public TextBlock Word { get; } = new() { FontSize = 13f, Bold = true };
        public TextBlock Phrase { get; } = new() { FontSize = 12f };

        public void Show((string Label, string Figure, string Phrase) figure)
        {
            Figure.Text = figure.Figure;
            Word.Text = figure.Label;
            Phrase.Text = figure.Phrase;
        }

        public override void Layout()
        {
            if (!_beside)
            {
                Word.Arrange(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 18f));
                Figure.Arrange(SKRect.Create(Bounds.Left, Bounds.Top + 18f, Bounds.Width, _figureSize * 1.3f));
                Phrase.Arrange(SKRect.Create(Bounds.Left, Bounds.Top + 18f + _figureSize * 1.3f + 2f, Bounds.Width, 18f));
                base.Layout();
                return;
            }
            var figureWidth = Math.Max(24f, Figure.Text.Length * _figureSize * 0.62f);
            var figureHeight = _figureSize * 1.3f;
            Figure.Arrange(SKRect.Create(Bounds.Left, Bounds.Top, figureWidth, figureHeight));
            var wordLeft = Bounds.Left + figureWidth + 8f;
            Word.Arrange(SKRect.Create(wordLeft, Bounds.Top + figureHeight - 20f, Math.Max(0f, Bounds.Right - wordLeft), 18f));
            Phrase.Arrange(SKRect.Create(Bounds.Left, Bounds.Top + figureHeight + 4f, Bounds.Width, 18f));
            base.Layout();
        }
    }
}
