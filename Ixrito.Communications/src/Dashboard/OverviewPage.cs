/*
 * A dashboard panel that shows counter tiles, a bar chart of accepted messages by channel, the
 * latest messages, a needs-attention list, per-module figures and a warning bar when a relay
 * refuses. Show stores an Overview, rebuilds the tiles and attention rows, and fills the other
 * controls. Layout then places every child by hand from Bounds and CollapseWidth, so tiles and
 * rows that Show adds are only positioned on the next Layout. User actions come out only as
 * events, and NavigateRequested carries a page name such as "Channels". Below a width of 1100 the
 * sections stack in one column; at 1100 or more a right rail holds attention and modules.
 */
using System.Linq;
using Ixrito.Charts;
using Ixrito.Communications.Application.Dashboard;
using Ixrito.Communications.Application.Messages;
using Ixrito.Communications.Shared;
using SkiaSharp;

namespace Ixrito.Communications.Dashboard;

/// <summary>What someone sent, how often it reached the other side, and whatever needs a hand.</summary>
public sealed class OverviewPage : Panel, ICollapseAware
{
    private readonly Button _compose = new() { Text = "Compose" };
    private readonly InfoBar _relayRefused = new() { Severity = InfoBarSeverity.Warning, IsClosable = false };
    private readonly Button _relayAction = new() { Text = "Channels" };
    private readonly SegmentedControl _period = new();
    private readonly List<Tile> _tiles = [];
    private readonly BarChart _accepted = new();
    private readonly TextBlock _chartCaption = new() { FontSize = 11, Text = "Accepted, by channel" };
    private readonly DataGrid _latest = new();
    private readonly Button _openLog = new() { Text = "Open log" };
    private readonly TextBlock _title = new() { Text = "Overview", FontSize = 17 };
    private readonly TextBlock _subhead = new() { FontSize = 12.5f };
    private readonly Card _attention = new() { Padding = 10 };
    private readonly Grid _attentionGrid = new() { RowSpacing = 6, ColumnSpacing = 0 };
    private readonly TextBlock _attentionTitle = new() { FontSize = 12, Bold = true, Text = "Needs attention" };
    private readonly List<AttentionRow> _attentionRows = [];
    private readonly FactsGrid _modules = new() { LabelWidth = 96 };
    private readonly Card _modulesCard = new() { PaddingX = 12, PaddingY = 10 };

    public Overview Model { get; private set; } = Overview.Empty;

    public float CollapseWidth { get; set; }

    public event Action? ComposeRequested;
    public event Action<string>? NavigateRequested;
    public event Action<Message>? MessageOpened;
    public event Action<Period>? PeriodChanged;

    /// <summary>
    /// Casts straight between the enum and the segment index, so Period's order must match "Day",
    /// "Week", "Month".
    /// </summary>
    public Period Period { get => (Period)_period.SelectedIndex; set => _period.SelectedIndex = (int)value; }

    public OverviewPage()
    {
        _period.Items.AddRange(["Day", "Week", "Month"]);
        _period.SelectedIndex = 0;
        _period.SelectionChanged += i => PeriodChanged?.Invoke((Period)i);
        _compose.Clicked += () => ComposeRequested?.Invoke();
        _openLog.Clicked += () => NavigateRequested?.Invoke("Message log");
        _relayAction.Clicked += () => NavigateRequested?.Invoke("Channels");

        _latest.Columns.Add(Column("time", "Time", 84, m => m.AcceptedAt.ToLocalTime().ToString("HH:mm:ss")));
        _latest.Columns.Add(Column("module", "Module", 110, m => m.Module));
        _latest.Columns.Add(Column("recipient", "Recipient", 230, m => m.To.Address));
        _latest.Columns.Add(Column("status", "Status", 110, m => m.State.ToString()));
        // Opens the message and then clears the selection, so the grid works as a list of links
        // and the same row can be opened again; a change back to null stops at the type check.
        _latest.SelectionChanged += o =>
        {
            if (o is not Message message) return;
            MessageOpened?.Invoke(message);
            _latest.SelectedItem = null;
        };

        // Row 0 is the title; Show adds one row per attention item below it.
        _attentionGrid.Rows.Add(GridLength.Pixels(AttentionTitleH));
        _attentionGrid.Add(_attentionTitle, 0, 0);
        _attention.Children.Add(_attentionGrid);
        _modulesCard.Children.Add(_modules);

        Children.Add(_title);
        Children.Add(_subhead);
        Children.Add(_period);
        Children.Add(_compose);
        Children.Add(_relayRefused);
        Children.Add(_relayAction);
        Children.Add(_accepted);
        Children.Add(_chartCaption);
        Children.Add(_latest);
        Children.Add(_openLog);
        Children.Add(_attention);
        Children.Add(_modulesCard);
    }

    private bool _showsAttention;
    private const float AttentionPad = 10, AttentionTitleH = 16, AttentionRowH = 44, AttentionRowGap = 6;

    public IReadOnlyList<Tile> Tiles => _tiles;
    public InfoBar RelayRefused => _relayRefused;
    internal Card AttentionCard => _attention;
    public Button RelayAction => _relayAction;
    public DataGrid Latest => _latest;
    public Button Compose => _compose;

    public void Show(Overview model)
    {
        Model = model;
        // Tiles are recreated on each Show, and old ones are taken out of Children so they are not
        // drawn or arranged again.
        foreach (var tile in _tiles) Children.Remove(tile);
        _tiles.Clear();
        foreach (var counter in model.Counters)
        {
            var tile = new Tile { Label = counter.Label, Value = counter.Value, Series = counter.Series };
            _tiles.Add(tile);
            Children.Add(tile);
        }

        _subhead.Text = Subhead(model);

        foreach (var old in _attentionRows) _attentionGrid.Children.Remove(old);
        _attentionRows.Clear();
        // Keeps row 0, the title, and drops the rest; the constructor makes sure that row exists.
        _attentionGrid.Rows.RemoveRange(1, _attentionGrid.Rows.Count - 1);
        foreach (var item in model.Attention)
        {
            var row = new AttentionRow(item.Title, item.Detail, item.Target);
            row.Activated += target => NavigateRequested?.Invoke(target);
            _attentionRows.Add(row);
            _attentionGrid.Rows.Add(GridLength.Pixels(AttentionRowH));
            // Rows.Count - 1 is the row just added for this item.
            _attentionGrid.Add(row, _attentionGrid.Rows.Count - 1, 0);
        }
        _showsAttention = model.Attention.Count > 0;

        _relayRefused.IsOpen = model.RelayRefused is not null;
        _relayRefused.Title = "A channel is paused";
        _relayRefused.Message = model.RelayRefused ?? "";

        _accepted.Series.Clear();
        var series = new ChartSeries { Name = "Accepted" };
        // Uses one series with a point for each bucket's label and total.
        series.SetPoints(model.Accepted.Select(b => new ChartPoint(b.Label, b.Total)));
        _accepted.Series.Add(series);

        _latest.Items.Clear();
        foreach (var message in model.Latest) _latest.Items.Add(message);

        // For example, 1234 accepted and a 2.5 bounce rate give "1,234 · 2.5% bounced", with
        // separators from the current culture.
        _modules.Show(model.Modules.Select(u => (u.Module, $"{u.Accepted:N0} · {u.BounceRate:0.0}% bounced")));
    }

    internal static string Subhead(Overview model)
    {
        // Falls back to "0" when there is no counter labelled "Accepted"; with 120 accepted and
        // two items it reads "120 accepted in this window · 2 needing attention".
        var accepted = model.Counters.FirstOrDefault(c => c.Label == "Accepted")?.Value ?? "0";
        return model.Attention.Count == 0
            ? $"{accepted} accepted in this window"
            : $"{accepted} accepted in this window · {model.Attention.Count} needing attention";
    }

    private static DataGridColumn Column(string id, string header, float width, Func<Message, string> value) =>
        new() { Id = id, Header = header, Width = GridLength.Pixels(width), ValueSelector = row => value((Message)row) };

    public override void Layout()
    {
        // A positive CollapseWidth replaces Bounds.Width only for the width thresholds; positions
        // still come from Bounds.
        var width = CollapseWidth > 0 ? CollapseWidth : Bounds.Width;
        var pad = AttentionTitleH;
        // With no area to use, every child gets an empty rect so nothing is left at an old
        // position.
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            foreach (var child in Children) child.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }
        var x = Bounds.Left + pad;
        var inner = Bounds.Width - pad * 2;
        var y = Bounds.Top + pad;

        // Compose takes 96 at the right edge, with the 168-wide period control 8 to its left; the
        // title takes what is left less 24, at least 80, so an inner width of 968 gives 680.
        _compose.Arrange(SKRect.Create(Bounds.Right - pad - 96, y, 96, 28));
        _period.Arrange(SKRect.Create(Bounds.Right - pad - 96 - 8 - 168, y, 168, 28));
        var titleWidth = Math.Max(80, inner - 96 - 168 - 24);
        _title.Arrange(SKRect.Create(x, y, titleWidth, 22));
        var roomyNow = width >= 900;
        // The subhead shows only at 900 or wider, which makes the header block 48 tall instead of
        // 34.
        _subhead.Arrange(roomyNow ? SKRect.Create(x, y + 24, titleWidth, AttentionTitleH) : SKRect.Empty);
        y += roomyNow ? 48 : 34;

        if (_relayRefused.IsOpen)
        {
            // The bar leaves 100 at the right for the 92-wide button, set 8 down to centre it in
            // the 44-tall bar.
            _relayRefused.Arrange(SKRect.Create(x, y, inner - 92 - 8, 44));
            _relayAction.Arrange(SKRect.Create(Bounds.Right - pad - 92, y + 8, 92, 28));
            y += 52;
        }
        else { _relayRefused.Arrange(SKRect.Empty); _relayAction.Arrange(SKRect.Empty); }

        // Columns are capped by the tile count, and Max(1, …) keeps the division safe with no
        // tiles, when tileRows is 0; for example, 3 tiles on a 968 inner width get 3 columns, each
        // capped at 210.
        var columns = Math.Min(CommunicationsMetrics.TileColumns(width), Math.Max(1, _tiles.Count));
        const float gap = 12;
        var tileWidth = columns == 1 ? inner : Math.Min(210, (inner - gap * (columns - 1)) / columns);
        const float tileHeight = 92;
        var roomy = width >= 1100;
        for (var i = 0; i < _tiles.Count; i++)
        {
            var row = i / columns;
            var column = i % columns;
            // Tiles show their series only at 1100 or wider.
            _tiles[i].ShowSeries = roomy;
            _tiles[i].Arrange(SKRect.Create(x + column * (tileWidth + gap), y + row * (tileHeight + gap), tileWidth, tileHeight));
        }
        var tileRows = (int)Math.Ceiling(_tiles.Count / (double)columns);
        y += tileRows * (tileHeight + gap);

        var narrow = width < 1100;
        // Measured once before the sections; LayoutChart sizes from it, while LayoutLatest works
        // from the current y.
        var remaining = Math.Max(0, Bounds.Bottom - pad - y);
        // The right rail is 32% of the inner width, at most 320.
        var rightWidth = narrow ? inner : Math.Min(320, inner * 0.32f);
        var mainWidth = narrow ? inner : inner - rightWidth - gap;
        // Two items give 16 + 20 + 2 × 50 = 136.
        var attentionHeight = _showsAttention ? AttentionTitleH + AttentionPad * 2 + _attentionRows.Count * (AttentionRowH + AttentionRowGap) : 0;
        var modulesHeight = ShowsModules(width) ? 110 : 0;

        if (narrow)
        {
            if (_showsAttention) { _attention.Arrange(SKRect.Create(x, y, inner, attentionHeight)); y += attentionHeight + gap; }
            else _attention.Arrange(SKRect.Empty);
            LayoutChart(x, ref y, inner, remaining);
            LayoutModules(x, ref y, inner, modulesHeight, width);
            LayoutLatest(x, ref y, inner, remaining);
        }
        else
        {
            // Both columns start at the same y, so the rail's height does not depend on the left
            // column.
            var leftBottom = y;
            LayoutChart(x, ref y, mainWidth, remaining);
            LayoutLatest(x, ref y, mainWidth, remaining);
            var rightX = x + mainWidth + gap;
            var rightY = leftBottom;
            if (_showsAttention)
            {
                _attention.Arrange(SKRect.Create(rightX, rightY, rightWidth, attentionHeight));
                rightY += attentionHeight + gap;
            }
            else _attention.Arrange(SKRect.Empty);
            LayoutModules(rightX, ref rightY, rightWidth, modulesHeight, width);
        }

        base.Layout();
    }

    internal static bool ShowsModules(float width) => width >= 900;

    private void LayoutChart(float x, ref float y, float w, float remaining)
    {
        // The chart is hidden when less than 80 remains; otherwise it takes 45% of the remaining
        // height, at most 170, and the caption shows only at 420 or wider.
        if (remaining < 80) { _accepted.Arrange(SKRect.Empty); _chartCaption.Arrange(SKRect.Empty); return; }
        var height = Math.Min(170, remaining * 0.45f);
        _accepted.Arrange(SKRect.Create(x, y, w, height));
        y += height + 4;
        var showCaption = w >= 420;
        _chartCaption.Arrange(showCaption ? SKRect.Create(x, y, w, 14) : SKRect.Empty);
        y += showCaption ? 18 : 8;
    }

    private void LayoutLatest(float x, ref float y, float w, float remaining)
    {
        // Sized to reach Bounds.Bottom less the 16 padding and 34, and capped at 180; the grid and
        // the log button are hidden when less than 30 is left.
        var height = Math.Max(0, Math.Min(180, Bounds.Bottom - AttentionTitleH - 34 - y));
        if (height < 30) { _latest.Arrange(SKRect.Empty); _openLog.Arrange(SKRect.Empty); return; }
        _latest.Arrange(SKRect.Create(x, y, w, height));
        y += height + 6;
        _openLog.Arrange(SKRect.Create(x, y, 110, 26));
        y += 32;
    }

    private void LayoutModules(float x, ref float y, float w, float h, float width)
    {
        // Hidden below a width of 900 or when given no height.
        if (!ShowsModules(width) || h <= 0) { _modulesCard.Arrange(SKRect.Empty); return; }
        _modulesCard.Arrange(SKRect.Create(x, y, w, h));
        y += h + 12;
    }
}
