/*
 * Shows a dispatch board with one card per order's current trip, filtered by a chip and by search
 * text, next to a pane of on-duty driver cards judged against the picked row. RequeryAsync,
 * TakeAsync and CompleteAsync fetch the board, the duty list and the status text from
 * DispatchService off the UI thread, switch onto Ui, store the lists in _all and _duty, and call
 * Filter. Filter rebuilds the board, restores the pick by trip reference and calls Picked, which
 * updates the hint and buttons and redraws the driver cards. Operator actions never touch the page
 * directly: they hand their task to Working. PickOnLoad only takes effect on the next Show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage
{
/// <summary>
/// A Panel whose only child is the pattern frame's root, which Layout arranges to the panel's
/// bounds before the base layout runs.
/// </summary>
public sealed class DispatchPage : Panel
{
  public const string Title = "Dispatch";

  public const string Intro =
    "One row per order, showing its first pending trip. " +
    "Trips are only ever pending or completed; the driver is picked on the trip, not on the order.";

  public const string PickFirst = "Pick an order on the left first";

  public const string NoMatch = "No order matches this filter.";

  public const string NoRunSheet = "No trips on the run sheet.";

  public const string NoOneOnDuty = "No active driver. Add one on Drivers.";

  public const string NotComposed =
    "Dispatch needs orders, trips and drivers stored; this host composes none of them.";

  /// <summary>
  /// Fixed pixel height per board card, returned for every item by Board.MeasureItem.
  /// </summary>
  static float CardHeight => 84;

  /// <summary>
  /// Height of root row 2 while the message bar is open; MessageClosed is its collapsed height.
  /// </summary>
  static float MessageOpen => 52;

  static float MessageClosed => 12;

  static float ChipsWidth => 880;

  /// <summary>
  /// DriverHead, TripLine and RefusalHeight are added up into DriverCard.Height, which becomes the
  /// card's row height in the driver grid; TripLine also sizes the status line row.
  /// </summary>
  static float DriverHead => 70;

  static float TripLine => 24;

  static float RefusalHeight => 36;

  public const string NotOnTheBoard =
    "That trip is not on the board: the board shows each open order's current trip, its first pending one.";

  /// <summary>
  /// Moves(2, "A") gives "Moves trip 2 from A.".
  /// </summary>
  public static string Moves(int seq, string prior) => $"Moves trip {seq} from {prior}.";

  public static string Assigning(BoardRow row) => $"Assigning trip {row.Trip.Seq} of {row.Order.Ref}";

  readonly PatternFrameV2 _frame;

  /// <summary>
  /// May be null: then RequeryAsync, Take and CompletePicked do nothing, and the board shows
  /// NotComposed.
  /// </summary>
  readonly DispatchService _service;

  readonly TextBlock _boardCaption = Caption("Orders on the board");

  readonly TextBlock _hint = new() { FontSize = 11.5F, TextAlignment = Alignment.End, Text = PickFirst };

  readonly TextBlock _empty = new() { FontSize = 12F, IsHitTestVisible = false };

  readonly Grid _drivers = new() { Padding = 12, RowSpacing = 10, AutoSize = true };

  readonly ScrollView _driversScroll = new();

  /// <summary>
  /// The full, unfiltered board from the last fetch; Filter reads it on every chip or search
  /// change.
  /// </summary>
  IReadOnlyList<BoardRow> _all = [];

  IReadOnlyList<DutyRow> _duty = [];

  /// <summary>
  /// Rebuilt by every DrawDrivers call and exposed through DriverCards.
  /// </summary>
  readonly List<DriverCard> _cards = [];

  /// <summary>
  /// Row 2 of this grid holds the message bar, and its height is switched between MessageOpen and
  /// MessageClosed.
  /// </summary>
  readonly Grid _root = new() { RowSpacing = 0, ColumnSpacing = 0 };

  readonly TextBlock _status = new () { FontSize = 11.5F };

  public SearchBox Search { get; } = new() { Placeholder = "Search orders…" };

  public SegmentedControl Chips { get; } = new();

  public ListView Board { get; } = new();

  public InfoBar Message { get; } = new() { IsClosable = true, WrapMessage = true, IsOpen = false };

  /// <summary>
  /// True only while the click that just selected a row has not yet been consumed by ItemInvoked.
  /// </summary>
  bool _justPicked;

  /// <summary>
  /// Read and cleared by the next Show, so a pick from outside applies to exactly one load.
  /// </summary>
  string _pickOnLoad;

  public DispatchPage(DispatchService service = null)
  {
    _service = service;
    // Chip items follow ChipLabels order, so Chip can map SelectedIndex straight back to a
    // BoardChip.
    foreach (var (_, caption) in ChipLabels)
    {
      Chips.Items.Add(caption);
    }

    Chips.SelectedIndex = 0;
    Chips.SelectionChanged += _ => Filter();
    Search.TextChanged += _ => Filter();
    // OrderCard checks the row against Pick, so the board has to be refreshed after the pick
    // changes to move the accent border.
    Board.ItemTemplate = PickableCards.Template(item => OrderCard((BoardRow)item));
    Board.MeasureItem = (_, _) => CardHeight;
    Board.ItemSpacing = 8;
    Board.ShowBorder = false;
    Board.ActivateOnClick = true;
    // A cleared selection arrives as -1, which leaves _justPicked false.
    Board.SelectionChanged += index => { _justPicked = index >= 0; Picked(); };

    // A second click on the card that's already picked: the activation, not a
    // selection change, still has to clear it. Taking a trip isn't this.
    Board.ItemInvoked += _ =>
    {
      // On the click that selected the card, SelectionChanged has already set the flag, so this
      // resets it and keeps the pick; on a repeat click the flag is false, so the selection is
      // cleared.
      if (_justPicked) { _justPicked = false; return; }
      Board.SelectedIndex = -1;
    };
    Unassign = new Button
    {
      Text = "Unassign",
      Variant = ButtonVariant.Outlined,
      AutoSize = true,
      IsVisible = false,
    };
    // Null as the driver id is what DispatchService.TakeAsync receives for an unassign.
    Unassign.Clicked += () => Take(null);
    Complete = new Button
    {
      Text = "Complete trip",
      Variant = ButtonVariant.Solid,
      AutoSize = true,
      IsEnabled = false,
      Glyph = ModuleShell.GlyphFor("check"),
    };
    Complete.Clicked += CompletePicked;
    _frame = PatternFrameV2.Build(PatternLibrary.LoadPattern("page"));
    _frame.Mount("content", Compose());
    Children.Add(_frame.Root);
    // Drawing with empty lists sets the hint, the empty text and the driver pane before any fetch;
    // with no service the board reads NotComposed.
    Show(System.Array.Empty<BoardRow>(), System.Array.Empty<DutyRow>());
  }

  /// <summary>
  /// The async paths switch onto this dispatcher before they touch any control.
  /// </summary>
  public FrameDispatcher Ui { get; set; }

  /// <summary>
  /// The one sentence the status line carries at rest. <see cref="RequeryAsync"/>
  /// reads it off-thread and hands it back on the UI one.
  /// </summary>
  public StatusLineService StatusLine { get; init; }

  public string Status => _status.Text;

  async System.Threading.Tasks.Task<string> ReadStatusAsync()
  {
    // With no StatusLine the status line reads empty.
    return StatusLine is null
      ? ""
      : await StatusLine.ReadAsync().ConfigureAwait(false);
  }

  /// <summary>
  /// What the operator did, handed to the window: an assign, an unassign or a
  /// completed trip raises one.
  /// </summary>
  public event System.Action<System.Threading.Tasks.Task> Working;

  public Button Unassign { get; }

  public Button Complete { get; }

  /// <summary>
  /// A copy of the currently filtered items, not a live view.
  /// </summary>
  public IReadOnlyList<BoardRow> Rows =>
    new List<BoardRow>(Board.Items.Cast<BoardRow>());

  public BoardRow Pick => Board.SelectedItem as BoardRow;

  public string Hint => _hint.Text;

  public string Empty => _empty.Text;

  public IReadOnlyList<DriverCard> DriverCards => _cards;

  public string Pattern => _frame.Pattern.Id;

  /// <summary>
  /// Always empty here.
  /// </summary>
  public IReadOnlyList<string> NotDrawn { get; } = [];

  public IReadOnlyList<string> Problems => _frame.Problems;

  public async System.Threading.Tasks.Task RequeryAsync(System.Threading.CancellationToken ct = default)
  {
    // Without a service the page keeps whatever Show last drew.
    if (_service is null) return;
    var board = await _service.BoardAsync(ct).ConfigureAwait(false);
    var duty = await _service.OnDutyAsync(ct).ConfigureAwait(false);
    var statusText = await ReadStatusAsync().ConfigureAwait(false);
    // Everything above ran off the UI thread because of ConfigureAwait(false); controls are
    // touched only after this switch.
    await FrameSwitch.SwitchTo(Ui);
    _status.Text = statusText;
    Show(board, duty);
  }

  public void Show(IReadOnlyList<BoardRow> board, IReadOnlyList<DutyRow> duty)
  {
    // A pick made from outside the page, standing in for a click this headless
    // host never fires, asks to keep that exact trip.
    var pickOnLoad = _pickOnLoad;
    _pickOnLoad = null;
    // An outside pick wins over the current one. The match is by trip reference because a requery
    // brings new row objects.
    var keep = pickOnLoad ?? Pick?.Trip.Ref;
    _all = board;
    _duty = duty;

    // A pick from outside the page wants to find its row, so it can't be hidden
    // behind the chip it doesn't match or whatever was last searched for.
    if (pickOnLoad is not null)
    {
      Chips.SelectedIndex = 0;
      Search.Text = "";
    }

    Filter(keep);
    // Fires when the asked-for trip is not among the board rows, for example when it is no longer
    // its order's first pending trip.
    if (pickOnLoad is not null && Pick?.Trip.Ref != pickOnLoad)
    {
      Message.Severity = InfoBarSeverity.Warning;
      Message.Title = NotOnTheBoard;
      Message.IsOpen = true;
      _root.Rows[2] = GridLength.Pixels(MessageOpen);
    }
  }

  /// <summary>
  /// Takes the board pick for the next requery, standing in for the click a
  /// headless host has no way to fire.
  /// </summary>
  public void PickOnLoad(string tripRef) => _pickOnLoad = tripRef;

  /// <summary>
  /// A selection of -1 or an index past ChipLabels falls back to All.
  /// </summary>
  BoardChip Chip =>
    Chips.SelectedIndex is >= 0 and var i && i < ChipLabels.Count
      ? ChipLabels[i].Chip
      : BoardChip.All;

  void Filter(string keep = null)
  {
    // A non-null keep overrides the current pick; callers pass "" so the previous pick is not
    // carried over.
    keep ??= Pick?.Trip.Ref;
    var kept = _all
      .Where(r => DispatchService.Matches(r, Chip, Search.Text))
      .ToList();
    Board.Items.Clear();
    Board.Items.AddRange(kept);
    // -1 when the kept trip is filtered out by the chip or the search text, or is gone from the
    // board.
    var at = kept.FindIndex(r => r.Trip.Ref == keep);
    _justPicked = false;
    // Cleared before reselecting, so a row that fell out of the filter leaves nothing picked.
    Board.SelectedIndex = -1;
    if (at >= 0)
    {
      Board.SelectedIndex = at;
    }

    // That selection is put back rather than kept: a test or an early requery
    // can land while the window's own selection is still arriving, and has to
    // come out the same way it went in.
    _justPicked = false;
    Board.Refresh();
    // With 3 of 10 rows matching, the caption reads "ORDERS ON THE BOARD  3".
    _boardCaption.Text = $"ORDERS ON THE BOARD  {kept.Count}";
    // A missing service shows NotComposed before the no-match case is checked; otherwise the text
    // is blank while rows show.
    _empty.Text = _service is null ? NotComposed : kept.Count == 0 ? NoMatch : "";
    Picked();
  }

  void Picked()
  {
    // The template runs again so only the picked row's card draws the accent border.
    Board.Refresh();
    var pick = Pick;
    _hint.Text = pick is null ? PickFirst : Assigning(pick);
    // Unassign shows only when the picked trip already has a driver id.
    Unassign.IsVisible = !string.IsNullOrEmpty(pick?.Trip.DriverId);

    // Only a trip that isn't held and has a driver can complete.
    Complete.IsEnabled = pick is { Held: false, } && !string.IsNullOrEmpty(pick.Trip.DriverId);
    // Driver cards are rebuilt on every pick because each card's refusal and Take button depend on
    // it.
    DrawDrivers(pick);
  }

  void Take(string driverId)
  {
    // No filter edits and no redraw of its own, so a notice the service raises
    // can't be swallowed half way through.
    if (_service is null || Pick is not { } row)
    {
      return;
    }
    // The window gets the task, so completion and failures surface there, not on this page.
    Working?.Invoke(TakeAsync(row.Trip.Ref, driverId));
  }

  void CompletePicked()
  {
    if (_service is null || Pick is not { } row)
    {
      return;
    }
    Working?.Invoke(CompleteAsync(row.Trip.Ref));
  }

  /// <summary>
  /// Completes the trip, re-reads board, duty and status, then reports on the UI thread. The
  /// message always opens, either as a success or as the refusal.
  /// </summary>
  async System.Threading.Tasks.Task CompleteAsync(string tripRef)
  {
    var done = await _service.CompleteAsync(tripRef).ConfigureAwait(false);
    var board = await _service.BoardAsync().ConfigureAwait(false);
    var duty = await _service.OnDutyAsync().ConfigureAwait(false);
    var statusText = await ReadStatusAsync().ConfigureAwait(false);
    await FrameSwitch.SwitchTo(Ui);
    _status.Text = statusText;
    Message.Severity = done.Refusal is null ? InfoBarSeverity.Success : InfoBarSeverity.Error;
    // With two moved containers the title reads "<trip> is completed; <num> is <label>, <num> is
    // <label>." in Moved order.
    Message.Title = done.Refusal
      ?? $"{tripRef} is completed; " +
           string.Join(", ", done.Moved.Select(c => $"{c.Num} is {Order.Label(c.Status)}")) +
           ".";
    Message.IsOpen = true;
    _root.Rows[2] = GridLength.Pixels(MessageOpen);
    _all = board;
    _duty = duty;

    // A completed trip clears the pick; a refused one keeps it.
    Filter(done.Refusal is null ? "" : tripRef);
  }

  /// <summary>
  /// Takes or unassigns the trip, then re-reads and reports just like CompleteAsync. The message
  /// opens only on a refusal or when a prior driver is named.
  /// </summary>
  async System.Threading.Tasks.Task TakeAsync(string tripRef, string driverId)
  {
    var taken = await _service.TakeAsync(tripRef, driverId).ConfigureAwait(false);
    var board = await _service.BoardAsync().ConfigureAwait(false);
    var duty = await _service.OnDutyAsync().ConfigureAwait(false);
    var statusText = await ReadStatusAsync().ConfigureAwait(false);
    await FrameSwitch.SwitchTo(Ui);
    _status.Text = statusText;
    Message.Severity = taken.Refusal is null ? InfoBarSeverity.Informational : InfoBarSeverity.Error;
    Message.Title = taken.Refusal switch
    {
      not null => taken.Refusal,
      null when taken.PriorDriver is not null && taken.Trip is { } moved =>
        Moves(moved.Seq, taken.PriorDriver),
      _ => "",
    };
    // An empty title, when there is no refusal and no prior driver, closes the bar and collapses
    // its row to MessageClosed.
    Message.IsOpen = Message.Title.Length > 0;
    _root.Rows[2] = GridLength.Pixels(Message.IsOpen ? MessageOpen : MessageClosed);
    _all = board;
    _duty = duty;

    // A landed take clears the pick; a refused one keeps it.
    Filter(taken.Refusal is null ? "" : tripRef);
  }

  /// <summary>
  /// Rebuilds the driver pane from _duty against the given pick; with no one on duty it shows a
  /// single 20px row, blank when there is no service.
  /// </summary>
  void DrawDrivers(BoardRow pick)
  {
    _drivers.Children.Clear();
    _drivers.Rows.Clear();
    _cards.Clear();
    if (_duty.Count is 0)
    {
      _drivers.Rows.Add(GridLength.Pixels(20));
      _drivers.Add(new TextBlock { FontSize = 12F, Text = _service is null ? "" : NoOneOnDuty }, 0, 0);
      return;
    }
    for (var i = 0; i < _duty.Count; i++)
    {
      var duty = _duty[i];

      // Tested against any pick, not just one that will go through, so a driver
      // at their cap is refused with the reason rather than greyed with none.
      var refusal = pick is null ? null : _service?.Refusal(pick, duty);
      // Take is enabled only with a pick and no refusal.
      var card = new DriverCard(duty, refusal, pick is not null && refusal is null);
      // duty is declared inside the loop, so each button's handler captures its own driver's id.
      card.Take.Clicked += () => Take(duty.Id);
      _cards.Add(card);
      // The grid row is sized from the card's own computed height.
      _drivers.Rows.Add(GridLength.Pixels(card.Height));
      _drivers.Add(card.Root, i, 0);
    }
  }

  /// <summary>
  /// Builds the whole layout once, from the constructor. It appends rows and columns to _root and
  /// _drivers, so a second call would stack duplicates.
  /// </summary>
  Grid Compose()
  {
    // Heading, intro and search.
    var window = new Grid { Padding = 16, ColumnSpacing = 12, RowSpacing = 4 };
    window.Columns.Add(GridLength.Star(1F));
    window.Columns.Add(GridLength.Pixels(240));
    window.Rows.Add(GridLength.Pixels(22));
    window.Rows.Add(GridLength.Pixels(18));
    window.Add(new TextBlock { Text = Title, FontSize = 15, Bold = true }, 0, 0);
    window.Add(new TextBlock { Text = Intro, FontSize = 12 }, 1, 0);
    window.Add(Search, 0, 1);
    var body = new Grid { ColumnSpacing = 0 };
    body.Columns.Add(GridLength.Pixels(16));
    body.Columns.Add(GridLength.Pixels(ChipsWidth));
    body.Columns.Add(GridLength.Star(1F));
    body.Rows.Add(GridLength.Pixels(28));
    body.Add(Chips, 0, 1);

    // The board pane: its caption and the complete button over the cards.
    var board = new Grid { Padding = 16, RowSpacing = 8 };
    board.Columns.Add(GridLength.Star(1F));
    board.Columns.Add(GridLength.Pixels(140));
    board.Rows.Add(GridLength.Pixels(28));
    board.Rows.Add(GridLength.Star(1F));
    board.Add(_boardCaption, 0, 0);
    board.Add(Complete, 0, 1);
    // Board and _empty share one cell; _empty is not hit-testable, so clicks still reach the cards
    // beneath it.
    board.Add(Board, 1, 0, 1, 2);
    board.Add(_empty, 1, 0, 1, 2);

    _drivers.Columns.Add(GridLength.Star(1F));
    _driversScroll.Content = _drivers;

    // The driver pane's head above the driver list.
    var ground = new Grid { ColumnSpacing = 8 };
    ground.Columns.Add(GridLength.Star(1F));
    ground.Columns.Add(GridLength.Pixels(90));
    ground.Columns.Add(GridLength.Pixels(200));
    ground.Rows.Add(GridLength.Pixels(28));
    ground.Add(Caption("Drivers on duty"), 0, 0);
    ground.Add(Unassign, 0, 1);
    ground.Add(_hint, 0, 2);
    var side = new Grid { Padding = 16, RowSpacing = 8 };
    side.Columns.Add(GridLength.Star(1F));
    side.Rows.Add(GridLength.Pixels(28));
    side.Rows.Add(GridLength.Star(1F));
    side.Add(ground, 0, 0);
    side.Add(_driversScroll, 1, 0);
    var pane = new Card { Padding = 0, Elevated = false };
    pane.Children.Add(side);
    var panes = new Grid { ColumnSpacing = 0 };
    panes.Columns.Add(GridLength.Star(1F));
    panes.Columns.Add(GridLength.Pixels(500));
    panes.Rows.Add(GridLength.Star(1F));
    panes.Add(board, 0, 0);
    panes.Add(pane, 0, 1);
    var root = _root;
    root.Columns.Add(GridLength.Star(1F));

    // Heading, chips, message, the two panes, then the status line.
    root.Rows.Add(GridLength.Pixels(76));
    root.Rows.Add(GridLength.Pixels(28));
    root.Rows.Add(GridLength.Pixels(MessageClosed));
    root.Rows.Add(GridLength.Star(1F));
    root.Rows.Add(GridLength.Pixels(TripLine));
    root.Add(window, 0, 0);
    root.Add(body, 1, 0);
    var host = new Grid { Padding = 6, ColumnSpacing = 10 };
    host.Columns.Add(GridLength.Pixels(0));
    host.Columns.Add(GridLength.Star(1F));
    host.Rows.Add(GridLength.Star(1F));
    host.Add(Message, 0, 1);
    root.Add(host, 2, 0);
    root.Add(panes, 3, 0);
    var bottom = new Grid { Padding = 4 };
    bottom.Columns.Add(GridLength.Pixels(MessageClosed));
    bottom.Columns.Add(GridLength.Star(1F));
    bottom.Rows.Add(GridLength.Star(1F));
    bottom.Add(_status, 0, 1);
    root.Add(bottom, 4, 0);
    return root;
  }

  /// <summary>
  /// Builds one board card. The container status is green when out-gated or at the customer, red
  /// when available or empty-ready, and muted for any other status or none.
  /// </summary>
  Card OrderCard(BoardRow row)
  {
    var color = Theme.Current.Color;
    var body = new Grid { RowSpacing = 4, ColumnSpacing = 8 };
    body.Columns.Add(GridLength.Pixels(110));
    body.Columns.Add(GridLength.Star(1F));
    body.Columns.Add(GridLength.Pixels(180));
    body.Rows.Add(GridLength.Pixels(16));
    body.Rows.Add(GridLength.Pixels(18));
    body.Rows.Add(GridLength.Pixels(16));
    body.Add(new TextBlock { Text = row.Order.Ref, FontSize = 11.5F }, 0, 0);
    body.Add(new TextBlock
    {
      Text = $"● {(row.Status is { } s ? Order.Label(s) : "no container record")}",
      FontSize = 11.5F,
      Color = row.Status switch
      {
        ContainerStatus.OutGated or ContainerStatus.AtCustomer =>
          color.StatusPassText,
        ContainerStatus.Available or ContainerStatus.EmptyReady =>
          color.StatusFail,
        _ => color.TextMuted,
      },
    }, 0, 1);
    body.Add(new TextBlock { Text = row.Customer, FontSize = 11.5F, TextAlignment = Alignment.End }, 0, 2);
    body.Add(new TextBlock
    {
      Text = row.TripOf.ToUpperInvariant(),
      FontSize = 11,
      Bold = true,
      Color = color.AccentText,
    }, 1, 0);
    body.Add(new TextBlock { Text = row.Current.Route, FontSize = 13, Bold = true }, 1, 1, 1, 2);
    // Empty numbers are skipped: ["A", "", "B"] gives "A + B", and all-empty gives "—".
    var numbers = string.Join(" + ", row.Numbers.Where(n => n.Length > 0));
    body.Add(new TextBlock
    {
      Text = $"{(numbers.Length > 0 ? numbers : "—")} · {Trips.Label(row.Trip.Type)} · {row.Trip.Window}",
      FontSize = 11.5F,
    }, 2, 0, 1, 2);
    body.Add(new TextBlock
    {
      Text = row.DriverLine,
      FontSize = 11.5F,
      TextAlignment = Alignment.End,
      Color = row.Held ? color.StatusFail : row.DriverName is { } ? null : color.StatusWarnText,
    }, 2, 2);
    var card = new Card { Padding = 10 };
    // Reference equality holds because Board's items are the same row instances that Filter added
    // and the selection points at.
    if (ReferenceEquals(row, Pick))
    {
      card.BorderColor = color.Accent;
    }
    card.Children.Add(body);
    return card;
  }

  static TextBlock Caption(string text) =>
    new() { Text = text.ToUpperInvariant(), FontSize = 11, Bold = true, Tracking = 0.6F };

  public override void Layout()
  {
    _frame.Root.Arrange(Bounds);
    base.Layout();
  }

  /// <summary>
  /// The order here fixes the chip indices; index 0 (All) is what Show resets to for an outside
  /// pick.
  /// </summary>
  public static IReadOnlyList<(BoardChip Chip, string Caption)> ChipLabels { get; } =
  [
    (BoardChip.All, "All"),
    (BoardChip.NoDriver, "No driver"),
    (BoardChip.PullFromTerminal, Trips.Label(TripType.PullFromTerminal)),
    (BoardChip.DeliverToConsignee, Trips.Label(TripType.DeliverToConsignee)),
    (BoardChip.EmptyReturn, Trips.Label(TripType.EmptyReturn)),
    (BoardChip.RailDrayage, Trips.Label(TripType.RailDrayage)),
  ];

  /// <summary>One on-duty driver: who they are, on what, and what they're carrying.</summary>
  public sealed class DriverCard
  {
    /// <summary>
    /// enabled comes from DrawDrivers: there is a pick and no refusal.
    /// </summary>
    internal DriverCard(DutyRow duty, string refusal, bool enabled)
    {
      var color = Theme.Current.Color;
      var driver = duty.Driver;
      Duty = duty;
      Refusal = refusal;
      Take = new Button
      {
        Text = "Take the trip",
        Variant = ButtonVariant.Outlined,
        IsEnabled = enabled,
        Glyph = ModuleShell.GlyphFor("add"),
      };
      // Any empty domicile or endorsement list shows as "—".
      Summary = $"{(driver.Domicile.Length > 0 ? driver.Domicile : "—")} · {DriverService.HoursLeft(driver.MinutesLeft)} · {(driver.Driver.Endorsements.Length > 0 ? driver.Driver.Endorsements : "—")}";

      // One card, its head and its rows together: reassembling a driver's run
      // under them would let a duty change tear a head off its own rows.
      var body = new Grid { RowSpacing = 4, ColumnSpacing = 8 };
      body.Columns.Add(GridLength.Pixels(14));
      body.Columns.Add(GridLength.Star(1F));
      body.Columns.Add(GridLength.Pixels(120));
      body.Rows.Add(GridLength.Pixels(18));
      body.Rows.Add(GridLength.Pixels(18));
      body.Add(new TextBlock
      {
        Text = "●",
        FontSize = 11,
        Color = duty.AtCapacity ? color.StatusWarnText : color.StatusPassText,
      }, 0, 0);
      body.Add(new TextBlock { Text = driver.Name, FontSize = 13, Bold = true }, 0, 1);
      body.Add(new TextBlock { Text = Summary, FontSize = 11.5F, Color = color.TextMuted }, 1, 1);
      body.Add(Take, 0, 2, 2, 1);
      // Body rows 0 and 1 are the head; a refusal takes row 2, and run-sheet lines follow it.
      var row = 2;
      if (refusal is not null)
      {
        body.Rows.Add(GridLength.Pixels(32));
        body.Add(new TextBlock { Text = refusal, FontSize = 11.5F, Color = color.StatusFail }, row++, 1, 1, 2);
      }
      // Trips with no start time sort first, since they sort as TimeOnly.MinValue.
      var trips = duty.Today
        .OrderBy(t => t.Start ?? TimeOnly.MinValue)
        .ToList();
      // A plain-text form of the run sheet, with reference and status; the drawn rows use the
      // trip-type label and window instead.
      Lines = trips.Count > 0
        ? [.. trips.Select(t => $"{t.OrderRef} · {t.Ref} · {t.Status}")]
        : [NoRunSheet];

      IEnumerable<(string Line, TripStatus? Status)> runSheet = trips.Count > 0
        ? trips.Select(t => (Line: $"{t.OrderRef}   {Trips.Label(t.Type)} · {t.Window}", Status: (TripStatus?)t.Status))
        : [(NoRunSheet, null)];

      foreach (var (line, status) in runSheet)
      {
        body.Rows.Add(GridLength.Pixels(20));
        body.Add(new TextBlock { Text = line, FontSize = 11.5F }, row, 0, 1, 2);
        if (status is TripStatus filed)
        {
          body.Add(new TextBlock
          {
            Text = filed.ToString(),
            FontSize = 11.5F,
            TextAlignment = Alignment.End,
            Color = filed == TripStatus.Completed ? color.StatusPassText : color.StatusWarnText,
          }, row, 2);
        }
        row++;
      }
      // With a refusal and 3 trips: 70 + 36 + 24×3 = 178. With no trips and no refusal: 70 + 0 +
      // 24 = 94, since the empty run sheet still takes one line.
      Height = DriverHead
               + (refusal is null ? 0 : RefusalHeight)
               + TripLine * Math.Max(1, trips.Count);

      Root = new Card { Padding = 12 };
      Root.Children.Add(body);
    }

    public DutyRow Duty { get; }

    public string Name => Duty.Driver.Name;

    public string Summary { get; }

    public string Refusal { get; }

    public Button Take { get; }

    public IReadOnlyList<string> Lines { get; }

    public Card Root { get; }

    public float Height { get; }
  }
}
}
