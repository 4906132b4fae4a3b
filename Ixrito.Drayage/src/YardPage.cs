/*
 * Shows one yard as a board: a header, each block's positions drawn as fixed-size tiles, a detail
 * pane for the picked position, and a status line, all mounted in a "page" pattern frame.
 * RequeryAsync loads the board and the status text away from the UI, switches to the Ui dispatcher
 * and passes both to Show. Show refills the yard picker, redraws every tile and picks the same
 * position again if the new board still has it. Clicking a tile calls Pick, which highlights that
 * tile and rebuilds the pane and the Pane dictionary. Choosing another yard in the picker starts a
 * requery for that yard, reported through Working.
 */
namespace Ixrito.Drayage;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Markup;
using SkiaSharp;

/// <summary>Yard board: blocks of positions laid out as tiles, every position's state read off one pane.
/// The geographic view is not drawn and says so.</summary>
public sealed class YardPage : Panel
{
    public const string Title = "Yard";
    public const string GeographicNotDrawn = "Geographic view not drawn";
    public const string PickHint = "Pick a position to read it.";

    /// <summary>
    /// Size of each tile cell, set directly on its bounds in DrawBlocks.
    /// </summary>
    private const float TileWidth = 148f;
    private const float TileHeight = 66f;

    private readonly PatternFrameV2 _frame;
    private readonly YardService _service;
    private readonly TextBlock _header = new() { FontSize = 12f };
    private readonly TextBlock _status = new() { FontSize = 11.5f };
    private readonly StackPanel _blocks = new() { Orientation = Orientation.Vertical, Spacing = 10f, AutoSize = true, StretchCross = true };
    private readonly Grid _pane = new() { Padding = 16f, RowSpacing = 8f, ColumnSpacing = 10f };
    /// <summary>
    /// Maps a position id to its tile data, card and click button. It is cleared and refilled on
    /// every DrawBlocks, so entries last only until the next Show, and the ordinal comparer makes
    /// position ids case-sensitive.
    /// </summary>
    private readonly Dictionary<string, (YardTile Tile, Card Card, Button Button)> _tiles = new(StringComparer.Ordinal);
    /// <summary>
    /// True while Show rebuilds the picker, so the SelectionChanged events raised by those edits do
    /// not start a requery.
    /// </summary>
    private bool _showing;
    private YardBoard _board;

    public YardPage(YardService service = null)
    {
        _service = service;
        Picker.SelectionChanged += index =>
        {
            // Ignores changes made by Show itself, changes before any board is loaded, and indexes
            // out of range such as -1 after the items are cleared.
            if (_showing || _board == null || index < 0 || index >= _board.Yards.Count) return;
            Working?.Invoke(RequeryAsync(_board.Yards[index].Id));
        };
        YardsButton.Clicked += () => YardsRequested?.Invoke();
        _frame = PatternFrameV2.Build(PatternLibrary.LoadPattern("page"));
        _frame.Mount("content", Compose());
        Children.Add(_frame.Root);
        // Starts with no board: no tiles, an empty header and status, and the pick hint in the
        // pane.
        Show(null, "");
    }

    public FrameDispatcher Ui { get; set; }

    public StatusLineService StatusLine { get; init; }

    public event Action<Task> Working;

    public event Action YardsRequested;

    public ComboBox Picker { get; } = new() { IsVisible = false };

    public Button YardsButton { get; } = new() { Text = "Yards", Variant = ButtonVariant.Primary, AutoSize = true, Glyph = ModuleShell.GlyphFor("grid_view") };

    public InfoBar Geographic { get; } = new()
    {
        Severity = InfoBarSeverity.Informational,
        IsClosable = false,
        IsOpen = true,
        Title = GeographicNotDrawn,
    };

    public YardBoard Board => _board;

    public string HeaderText => _header.Text;

    public string Status => _status.Text;

    public IReadOnlyDictionary<string, string> Pane { get; private set; } = new Dictionary<string, string>();

    public YardTile Picked { get; private set; }

    /// <summary>
    /// These lookups throw KeyNotFoundException for a position that is not on the current board.
    /// </summary>
    public Button TileButton(string position) => _tiles[position].Button;

    public YardTile Tile(string position) => _tiles[position].Tile;

    public Card TileCard(string position) => _tiles[position].Card;

    public string Pattern => _frame.Pattern.Id;

    public IReadOnlyList<string> Problems => _frame.Problems;

    public IReadOnlyList<string> NotDrawn { get; } =
    [
        "Storage charge rate (STO-230-DAY · 45.00 / day): the pane shows days in position; the rate waits on AB#3328 (AB#3410 #7).",
        "Pre-assigned positions for inbound units (\"on vessel, pre-assigned\") come later (AB#3410 #8).",
        "Tiles are a fixed 148px; the design's minmax(148px, 1fr) stretch to fill a row is lost.",
    ];

    /// <summary>
    /// Requeries the yard on screen; with no board or no yard, the id passed on is null.
    /// </summary>
    public Task RequeryAsync(CancellationToken ct = default) => RequeryAsync(_board?.Yard?.Id, ct);

    public async Task RequeryAsync(string yardId, CancellationToken ct = default)
    {
        // Without a service the page is left exactly as it is.
        if (_service == null) return;
        var board = await _service.BoardAsync(yardId, ct).ConfigureAwait(false);
        // Status is read for the yard the board came back with, not for the requested id. No
        // StatusLine gives an empty status.
        var status = StatusLine == null ? "" : await StatusLine.ReadAsync(board.Yard?.Id, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(board, status);
    }

    public void Show(YardBoard board, string status)
    {
        // The picked position is captured before DrawBlocks clears _tiles, so a refresh keeps the
        // same position picked when it still exists.
        var keep = Picked?.Position;
        _board = board;
        _status.Text = status;
        _header.Text = board == null ? "" : board.Yard == null
            ? "No yard exists yet. A yard is its own record; none is created for you." : board.Header;
        _showing = true;
        Picker.Items.Clear();
        foreach (var yard in board?.Yards ?? Array.Empty<Yard>()) Picker.Items.Add(yard.Name);
        // The picker is shown only when there is more than one yard to choose from.
        Picker.IsVisible = (board?.Yards.Count ?? 0) > 1;
        // Selects the shown yard by its index in Yards, or -1 when there is no yard or it is not
        // found in the list.
        Picker.SelectedIndex = board?.Yard != null ? board.Yards.ToList().IndexOf(board.Yard) : -1;
        _showing = false;
        DrawBlocks();
        Pick(keep != null && _tiles.ContainsKey(keep) ? keep : null);
    }

    private void DrawBlocks()
    {
        _blocks.Children.Clear();
        _tiles.Clear();
        // With no yard no tiles are drawn, so the Pick call that follows falls back to the hint.
        if (_board?.Yard == null) return;
        var tokens = Theme.Current.Color;
        foreach (var block in _board.Blocks)
        {
            _blocks.Children.Add(new TextBlock { Text = $"BLOCK {block.Block} — {Yards.Label(block.Block).ToUpperInvariant()}   {block.Summary}", FontSize = 11f, Bold = true, Tracking = 0.6f });
            var flow = new WrapPanel { ItemSpacing = 8f, RowSpacing = 8f };
            foreach (var tile in block.Tiles)
            {
                var grid = new Grid { RowSpacing = 2f, ColumnSpacing = 4f };
                grid.Columns.Add(GridLength.Star());
                grid.Columns.Add(GridLength.Pixels(10f));
                grid.Rows.Add(GridLength.Pixels(13f));
                grid.Rows.Add(GridLength.Pixels(15f));
                grid.Rows.Add(GridLength.Pixels(14f));
                grid.Add(new Label { Text = tile.Position, FontSize = 10.5f, Color = tokens.TextMuted }, column: 0, row: 0);
                grid.Add(new TextBlock
                {
                    Text = "●",
                    FontSize = 9f,
                    Color = tile.Dot switch
                    {
                        YardDot.Pass => tokens.StatusPassText,
                        YardDot.Warn => tokens.StatusWarnText,
                        YardDot.Fail => tokens.StatusFail,
                        _ => tokens.TextMuted,
                    },
                }, column: 1, row: 0);
                // An empty unit reads "open" and is not bold, and an open tile's text is muted.
                // The two flags are read separately.
                grid.Add(new Label { Text = tile.Unit ?? "open", FontSize = 12f, Bold = tile.Unit != null, Color = tile.Open ? tokens.TextMuted : null }, column: 0, row: 1, columnSpan: 2);
                grid.Add(new Label { Text = tile.Detail, FontSize = 10.5f }, column: 0, row: 2, columnSpan: 2);
                var card = new Card { Padding = 8f, Elevated = false };
                card.Children.Add(grid);
                PickableCards.PassThrough(card);
                // An empty ghost button gives the tile its click target; the card is added to the
                // same cell after it.
                var button = new Button { Text = "", Variant = ButtonVariant.Ghost };
                var position = tile.Position;
                // The handler captures this tile's position, so each click picks its own tile.
                button.Clicked += () => Pick(position);
                var cell = new Grid();
                cell.Columns.Add(GridLength.Star());
                cell.Rows.Add(GridLength.Star());
                cell.Add(button, column: 0, row: 0);
                cell.Add(card, column: 0, row: 0);
                cell.Bounds = SKRect.Create(0f, 0f, TileWidth, TileHeight);
                flow.Children.Add(cell);
                // A repeated position id replaces the earlier entry here, although both cells stay
                // drawn.
                _tiles[tile.Position] = (tile, card, button);
            }
            _blocks.Children.Add(flow);
        }
    }

    private void Pick(string position)
    {
        var tokens = Theme.Current.Color;
        // Every border is cleared first, so at most one card carries the accent border.
        foreach (var (_, entry) in _tiles) entry.Card.BorderColor = null;
        // A null position, or one not on the board, leaves nothing picked and the pane shows the
        // hint.
        Picked = position != null && _tiles.TryGetValue(position, out var found) ? found.Tile : null;
        if (Picked != null) _tiles[Picked.Position].Card.BorderColor = tokens.Accent;
        var yard = _board?.Yard;
        // An open position gets four rows, and an occupied one adds the local gate-in time and the
        // storage days, for example DaysInPosition 1 reads "1 day in position". The occupied
        // branch reads GatedInAt.Value, so an occupied tile must carry a gate-in time.
        var rows = Picked == null ? [] : Picked.Open
            ? new List<(string, string)>
            {
                ("Position", Picked.Position),
                ("Unit", "—"),
                ("Detail", "No unit in this position."),
                (Title, yard?.Name ?? ""),
            }
            : new List<(string, string)>
            {
                ("Position", Picked.Position),
                ("Unit", Picked.Unit),
                ("Detail", Picked.Detail),
                (Title, yard?.Name ?? ""),
                ("Gated in", Picked.GatedInAt!.Value.ToLocalTime().ToString("d MMM yyyy · HH:mm", CultureInfo.InvariantCulture)),
                ("Storage", $"{Picked.DaysInPosition} {(Picked.DaysInPosition == 1 ? "day" : "days")} in position · rate not drawn (AB#3328)"),
            };
        // Pane exposes the same label-to-value pairs that are drawn below; the labels in each list
        // are distinct, as ToDictionary requires.
        Pane = rows.ToDictionary(r => r.Item1, r => r.Item2);
        // The pane grid is rebuilt from nothing on each pick: row 0 holds the heading, and pane
        // row i goes to grid row i + 1.
        _pane.Children.Clear();
        _pane.Rows.Clear();
        _pane.Columns.Clear();
        _pane.Columns.Add(GridLength.Pixels(96f));
        _pane.Columns.Add(GridLength.Star());
        _pane.Rows.Add(GridLength.Pixels(20f));
        _pane.Add(new TextBlock
        {
            Text = Picked == null ? PickHint : Picked.Open ? Picked.Position + " · open" : Picked.Unit,
            FontSize = 13f,
            Bold = Picked != null,
        }, column: 0, row: 0, columnSpan: 2);
        for (var i = 0; i < rows.Count; i++)
        {
            _pane.Rows.Add(GridLength.Pixels(20f));
            _pane.Add(new Label { Text = rows[i].Item1, FontSize = 11.5f, Color = tokens.TextMuted }, column: 0, row: i + 1);
            _pane.Add(new Label { Text = rows[i].Item2, FontSize = 11.5f }, column: 1, row: i + 1);
        }
    }

    /// <summary>
    /// Builds the page as a 70px head, a stretching body and a 24px status footer. The body splits
    /// the stretching block map from a 320px detail card.
    /// </summary>
    private Grid Compose()
    {
        var head = new Grid { Padding = 16f, RowSpacing = 4f, ColumnSpacing = 12f };
        head.Columns.Add(GridLength.Star());
        head.Columns.Add(GridLength.Pixels(100f));
        head.Columns.Add(GridLength.Pixels(220f));
        head.Rows.Add(GridLength.Pixels(22f));
        head.Rows.Add(GridLength.Pixels(18f));
        head.Add(new TextBlock { Text = Title, FontSize = 15f, Bold = true }, column: 0, row: 0);
        head.Add(_header, column: 0, row: 1);
        head.Add(YardsButton, column: 1, row: 0, rowSpan: 2);
        // Picker and YardsButton span both head rows beside the title and header text.
        head.Add(Picker, column: 2, row: 0, rowSpan: 2);
        var map = new Grid { Padding = 16f, RowSpacing = 10f };
        map.Columns.Add(GridLength.Star());
        map.Rows.Add(GridLength.Pixels(40f));
        map.Rows.Add(GridLength.Star());
        map.Add(Geographic, column: 0, row: 0);
        // Only the block list scrolls; the geographic notice stays above it in a fixed 40px row.
        map.Add(new ScrollView { Content = _blocks }, column: 0, row: 1);
        var card = new Card { Padding = 0f, Elevated = false };
        card.Children.Add(_pane);
        var body = new Grid();
        body.Columns.Add(GridLength.Star());
        body.Columns.Add(GridLength.Pixels(320f));
        body.Rows.Add(GridLength.Star());
        body.Add(map, column: 0, row: 0);
        body.Add(card, column: 1, row: 0);
        var footer = new Grid { Padding = 4f };
        footer.Columns.Add(GridLength.Pixels(12f));
        footer.Columns.Add(GridLength.Star());
        footer.Rows.Add(GridLength.Star());
        footer.Add(_status, column: 1, row: 0);
        var page = new Grid
        {
            RowSpacing = 0f,
            Columns = { GridLength.Star() },
            Rows = { GridLength.Pixels(70f), GridLength.Star(), GridLength.Pixels(24f) },
        };
        page.Add(head, column: 0, row: 0);
        page.Add(body, column: 0, row: 1);
        page.Add(footer, column: 0, row: 2);
        return page;
    }

    public override void Layout()
    {
        // The frame root is arranged over the whole page bounds before the base panel lays out its
        // children.
        _frame.Root.Arrange(Bounds);
        base.Layout();
    }
}
