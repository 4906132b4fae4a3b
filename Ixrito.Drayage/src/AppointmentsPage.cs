using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// Terminal appointment windows: the containers that still need one are listed
/// beside a matrix of terminals by window. A pick's <see cref="Request"/> asks a
/// free window for it; a requested slot can be confirmed or cancelled, a confirmed
/// one moved to another free window. The terminal confirms a slot, this screen
/// only requests it.
/// </summary>
public sealed class AppointmentsPage : Panel
{
    /// <summary>The page's heading.</summary>
    public const string Title = "Appointments";

    /// <summary>What the needs list is for; read under its heading.</summary>
    public const string NeedsHint = "Pick one, then pick an open window.";

    /// <summary>Shown when every waiting container has a window requested.</summary>
    public const string AllRequested = "Every available container has a window requested.";

    /// <summary>The Request button's caption.</summary>
    public const string RequestHere = "Request here";

    /// <summary>
    /// Shown when the page was opened with no service: nothing to read or book
    /// against, so the matrix stays empty.
    /// </summary>
    public const string NotComposed =
        "Appointments needs appointments, containers and terminals stored; this host composes none of them.";

    /// <summary>One matrix row per terminal.</summary>
    private const float RowHeight = 90f;

    private const float HeaderHeight = 30f;
    private const float NameWidth = 130f;

    /// <summary>One needs-list card: number over size/line/terminal over last free day.</summary>
    private const float CardHeight = 78f;

    /// <summary>The outcome row's height, open and closed.</summary>
    private const float MessageOpen = 52f;

    private const float MessageClosed = 12f;
    private readonly PatternFrameV2 _frame;
    private readonly AppointmentService? _service;

    /// <summary>
    /// The terminal whose row the next layout scrolls into view; cleared once that
    /// row has a height.
    /// </summary>
    private string? _scrollTo;

    private AppointmentBoard? _board;
    /// <summary>
    /// Consumed and cleared by the next Show.
    /// </summary>
    private string? _pickOnShow;

    /// <summary>Set when the last needs-list selection was a pick, so its invoke is skipped.</summary>
    private bool _justPicked;

    /// <summary>A free cell's Request caption while an appointment is being moved.</summary>
    public const string MoveHere = "Move here";

    /// <summary>The caption line for a board's day.</summary>
    public static string Intro(DateOnly date) =>
        "Terminal windows for " + date.ToString("ddd d MMM", CultureInfo.InvariantCulture) +
        ". A slot holds one container; the terminal confirms it, this screen only requests it.";

    private readonly TextBlock _intro = new() { FontSize = 12f };
    private readonly TextBlock _empty = new() { FontSize = 12f, IsHitTestVisible = false };
    private readonly Grid _matrix = new() { RowSpacing = 0f, ColumnSpacing = 0f, AutoSize = true };
    private readonly Grid _root = new() { RowSpacing = 0f, ColumnSpacing = 0f };
    /// <summary>
    /// Only windows a terminal serves get an entry: booked slots and free cells alike.
    /// </summary>
    private readonly Dictionary<(string TerminalId, TimeOnly Window), AppointmentCell> _cells = new();
    /// <summary>
    /// Terminal ids are matched ordinally, case and culture included.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _terminalNames = new(StringComparer.Ordinal);
    private readonly ScrollView _matrixScroll = new();
    private readonly TextBlock _status = new() { FontSize = 11.5f };

    /// <summary>The containers that still need a window, one card each.</summary>
    public ListView Needs { get; } = new();

    /// <summary>The last action's outcome.</summary>
    public InfoBar Message { get; } = new() { IsClosable = true, WrapMessage = true, IsOpen = false };

    /// <summary>Always empty.</summary>
    public IReadOnlyList<string> NotDrawn { get; } = Array.Empty<string>();

    /// <param name="service">Nothing to book against when null; the label says so.</param>
    public AppointmentsPage(AppointmentService? service = null)
    {
        _service = service;

        Needs.ItemTemplate = PickableCards.Template(item => NeedCard((NeedsRow)item));
        // Every card is measured at CardHeight, so NeedCard's three rows, spacing and padding must
        // fit within 78 px.
        Needs.MeasureItem = (_, _) => CardHeight;
        Needs.ItemSpacing = 8f;
        Needs.ShowBorder = false;
        Needs.ActivateOnClick = true;
        Needs.SelectionChanged += index =>
        {
            // One click on a new card raises SelectionChanged and then ItemInvoked. The flag lets
            // that invoke pass without clearing the pick it just made. A deselect (-1) leaves it
            // false.
            _justPicked = index >= 0;
            Picked();
        };
        Needs.ItemInvoked += _ =>
        {
            if (_justPicked)
            {
                _justPicked = false;
                return;
            }

            // A second click on the picked card: its position is unchanged, so no
            // selection change fires; empty the selection and the pick goes with it.
            Needs.SelectedIndex = -1;
        };

        _frame = PatternFrameV2.Build(PatternLibrary.LoadPattern("page"));
        _frame.Mount("content", Compose());
        Children.Add(_frame.Root);
        // Draws the empty state at once: the NotComposed line, no cards, and a matrix of window
        // headers only.
        Show(null);
    }

    /// <summary>The dispatcher the page's background work returns to.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>The app's status line, if composed.</summary>
    public StatusLineService? StatusLine { get; init; }

    /// <summary>The status line last shown.</summary>
    public string Status => _status.Text;

    /// <summary>The status line's text, or empty when there is none.</summary>
    private async Task<string> ReadStatusAsync() =>
        StatusLine is null ? "" : await StatusLine.ReadAsync().ConfigureAwait(false);

    /// <summary>Raised with each background action's task.</summary>
    public event Action<Task>? Working;

    /// <summary>The picked container, if any.</summary>
    public NeedsRow? Pick => Needs.SelectedItem as NeedsRow;

    /// <summary>The board shown; null when none.</summary>
    public AppointmentBoard? Board => _board;

    /// <summary>The window's caption line; <see cref="NotComposed"/> when no service was named.</summary>
    public string IntroText => _intro.Text;

    /// <summary>The needs list's empty state, or "" when it has cards or is not drawn.</summary>
    public string Empty => _empty.Text;

    /// <summary>The cell drawn for a terminal's window.</summary>
    public AppointmentCell Cell(string terminalId, TimeOnly window) => _cells[(terminalId, window)];

    /// <summary>The appointment being moved, or null; a free cell's Request moves it there.</summary>
    public string? Moving { get; private set; }

    /// <summary>Scrolls the terminal's row into view at the next layout.</summary>
    public void ScrollOnShow(string terminalId) => _scrollTo = terminalId;

    /// <summary>The matrix's scroll view.</summary>
    public ScrollView MatrixScroll => _matrixScroll;

    /// <summary>The frame's pattern id.</summary>
    public string Pattern => _frame.Pattern.Id;

    /// <summary>The frame's problems.</summary>
    public IReadOnlyList<string> Problems => _frame.Problems;

    /// <summary>The container the next <see cref="Show"/> picks rather than keeping the selection.</summary>
    public void PickOnShow(string containerNum) => _pickOnShow = Container.Normalise(containerNum);

    /// <summary>Re-reads the board and the status line and shows them.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // With no service the page keeps the NotComposed line and a header-only matrix.
        if (_service is null) return;
        var board = await _service.BoardAsync(_service.Today, ct).ConfigureAwait(false);
        var statusText = await ReadStatusAsync().ConfigureAwait(false);
        // Ui must be set before a requery, since the switch back dereferences it.
        await FrameSwitch.SwitchTo(Ui!);
        _status.Text = statusText;
        Show(board);
    }

    /// <summary>
    /// Shows the board, picking <paramref name="keep"/>'s container when it still
    /// has a card, else the pending or current pick.
    /// </summary>
    public void Show(AppointmentBoard? board, string? keep = null)
    {
        // keep wins, then a pending PickOnShow, then the current pick. A non-null keep, even an
        // empty one, skips both fallbacks.
        keep ??= _pickOnShow ?? Pick?.Container.Num;
        _pickOnShow = null;
        _board = board;
        _intro.Text = board is null ? NotComposed : Intro(board.Date);

        // No board shows as an empty needs list.
        var needs = board?.Needs ?? Array.Empty<NeedsRow>();
        Needs.Items.Clear();
        Needs.Items.AddRange(needs);
        // PickOnShow stores the number normalised; a keep passed in is compared exactly as given.
        var at = needs.ToList().FindIndex(n => n.Container.Num == keep);
        // Cleared first, so an index left over from the old items can never select a different
        // container when keep has no card.
        Needs.SelectedIndex = -1;
        if (at >= 0) Needs.SelectedIndex = at;
        // A pick made in code has no click behind it, so no invoke comes to consume the flag. Left
        // set, it would swallow the next real second-click on the picked card.
        _justPicked = false;
        // AllRequested needs a board; without one the intro already says NotComposed.
        _empty.Text = board is not null && needs.Count == 0 ? AllRequested : "";

        DrawMatrix();
        // Must follow DrawMatrix: the free cells' Request buttons are created hidden and only get
        // their caption and visibility here.
        Picked();
    }

    /// <summary>
    /// Repaints the cards and shows the free cells' Request buttons: while an
    /// appointment is being moved, only its own terminal's, captioned Move here;
    /// otherwise all of them while a container is picked.
    /// </summary>
    private void Picked()
    {
        Needs.Refresh();
        var picking = Pick is not null;
        // Moving is matched against this board's slots. If that appointment is no longer on the
        // board, the cells fall back to Request here and the pick.
        var moved = _board?.Slots.Values.FirstOrDefault(IsMoving);
        foreach (var ((terminalId, _), cell) in _cells)
        {
            if (cell.Request is { } request)
            {
                request.Text = moved is null ? RequestHere : MoveHere;
                // During a move only the moved appointment's own terminal offers windows, because
                // MoveAsync passes a window but no terminal.
                request.IsVisible = moved is not null ? terminalId == moved.TerminalId : picking;
            }
        }
    }

    /// <summary>
    /// A free cell's Request: moves the appointment in hand there, or requests the
    /// window for the pick, in the background; the outcome shows on the Message.
    /// </summary>
    private void Request(string terminalId, TimeOnly window)
    {
        if (_service is null || _board is null) return;

        var moving = Moving;
        // A move in hand takes precedence over a picked container.
        if (moving is not null)
        {
            Working?.Invoke(MoveAsync(moving, window, _board.Date));
            return;
        }

        Working?.Invoke(RequestAsync(Pick?.Container.Num, terminalId, _board.Date, window));
    }

    /// <summary>Toggles the cell's Move (same cell again clears); a free cell then answers it.</summary>
    private void StartMove(string appointmentRef)
    {
        Moving = Moving == appointmentRef ? null : appointmentRef;
        Picked();
    }

    /// <summary>A booking's Cancel: the terminal takes it off the board and the window is open again.</summary>
    private void Cancel(string appointmentRef)
    {
        if (_service is null || _board is null) return;
        Working?.Invoke(ActAsync(() => _service.CancelAsync(appointmentRef),
            appointmentRef + " is cancelled; the window is open again.", _board.Date));
    }

    /// <summary>Clears the move in hand, then moves the appointment to the window and reshows the board.</summary>
    private Task MoveAsync(string appointmentRef, TimeOnly window, DateOnly date)
    {
        // Cleared before the service answers, so a refused move also ends the move. Move must be
        // pressed again to retry.
        Moving = null;
        return ActAsync(async () => (await _service!.MoveAsync(appointmentRef, window).ConfigureAwait(false)).Refusal,
            appointmentRef + " moves to " + Appointments.WindowLabel(window) + "; the pull trip's window follows.", date);
    }

    /// <summary>
    /// Shared tail for Cancel and Move. act returns a refusal text, or null on success, and the
    /// outcome sets the Message's severity and title.
    /// </summary>
    private async Task ActAsync(Func<Task<string?>> act, string done, DateOnly date)
    {
        var refusal = await act().ConfigureAwait(false);
        // Re-reads the board for the date the action was taken on, not the service's Today, so the
        // page stays on that day.
        var board = await _service!.BoardAsync(date).ConfigureAwait(false);
        var statusText = await ReadStatusAsync().ConfigureAwait(false);
        // Everything above ran off the UI thread because of ConfigureAwait(false). Page state is
        // touched only after this switch, so Ui must already be set.
        await FrameSwitch.SwitchTo(Ui!);
        _status.Text = statusText;
        Message.Severity = refusal is null ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        Message.Title = refusal ?? done;
        Message.IsOpen = true;
        // Row 1 of _root holds the outcome grid. Opening the Message grows that row from
        // MessageClosed (12 px) to MessageOpen (52 px).
        _root.Rows[1] = GridLength.Pixels(MessageOpen);
        Show(board);
    }

    /// <summary>
    /// A requested cell's Confirm button: the terminal confirms it, and the outcome
    /// names the container's status and the pull trip set to its window, if any.
    /// </summary>
    private void Confirm(string appointmentRef)
    {
        if (_service is null || _board is null) return;
        Working?.Invoke(ConfirmAsync(appointmentRef, _board.Date));
    }

    private async Task ConfirmAsync(string appointmentRef, DateOnly date)
    {
        var done = await _service!.ConfirmAsync(appointmentRef).ConfigureAwait(false);
        var board = await _service.BoardAsync(date).ConfigureAwait(false);
        var statusText = await ReadStatusAsync().ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui!);
        _status.Text = statusText;
        Message.Severity = done.Refusal is null ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        Message.Title = done.Refusal
            ?? $"{appointmentRef} is confirmed; {done.Container.Num} is {Order.Label(done.Container.Status)}" +
               (done.Trip is null ? ". No open order's pull trip carries it." : $", and {done.Trip.Ref} is set to {Appointments.WindowLabel(done.Trip.Start!.Value)}.");
        Message.IsOpen = true;
        _root.Rows[1] = GridLength.Pixels(MessageOpen);
        Show(board);
    }

    private async Task RequestAsync(string? containerNum, string terminalId, DateOnly date, TimeOnly window)
    {
        var requested = await _service!.RequestAsync(containerNum, terminalId, date, window).ConfigureAwait(false);
        var board = await _service.BoardAsync(date).ConfigureAwait(false);
        var statusText = await ReadStatusAsync().ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui!);
        _status.Text = statusText;
        Message.Severity = requested.Refusal is null ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        // No appointment means the request was refused, and Refusal is then taken to be non-null.
        Message.Title = requested.Appointment is not { } appointment
            ? requested.Refusal!
            : $"{appointment.ContainerNum} requested at " +
              $"{board.Terminals.FirstOrDefault(t => t.Id == appointment.TerminalId)?.Name ?? appointment.TerminalId}, " +
              $"{Appointments.WindowLabel(appointment.Window)} ({appointment.Ref}). The terminal confirms it.";
        Message.IsOpen = true;
        _root.Rows[1] = GridLength.Pixels(MessageOpen);
        // On success an empty keep is passed, so ??= does not fall back to the current pick. On a
        // refusal the same container is asked for again, so another window can be tried.
        Show(board, requested.Refusal is null ? "" : containerNum);
    }

    /// <summary>Rebuilds the matrix: a header of windows, then a row per terminal.</summary>
    private void DrawMatrix()
    {
        _matrix.Children.Clear();
        _matrix.Rows.Clear();
        _matrix.Columns.Clear();
        _cells.Clear();
        _terminalNames.Clear();
        // Without a board the default windows still head the matrix, so the empty state keeps its
        // columns.
        var columns = _board?.Columns ?? Appointments.Windows;
        _matrix.Columns.Add(GridLength.Pixels(NameWidth));
        // Column 0 holds terminal names, so window c sits in column c + 1 and terminal r in row r
        // + 1 below the header.
        foreach (var _ in columns) _matrix.Columns.Add(GridLength.Star(1));
        _matrix.Rows.Add(GridLength.Pixels(HeaderHeight));
        for (var c = 0; c < columns.Count; c++)
            _matrix.Add(new TextBlock
            {
                Text = Appointments.WindowLabel(columns[c]), FontSize = 11.5f, Bold = true,
                TextAlignment = Alignment.Center
            }, 0, c + 1);

        if (_board is null) return;
        var tokens = Theme.Current.Color;

        for (var r = 0; r < _board.Terminals.Count; r++)
        {
            var terminal = _board.Terminals[r];
            _matrix.Rows.Add(GridLength.Pixels(RowHeight));
            // MessageClosed (12) doubles here as the terminal name's font size.
            var name = new TextBlock { Text = terminal.Name, FontSize = MessageClosed };
            _terminalNames[terminal.Id] = name;
            _matrix.Add(name, r + 1, 0);

            var assigned = _board.WindowsOf(terminal.Id);
            for (var c = 0; c < columns.Count; c++)
            {
                var window = columns[c];
                // A window the terminal doesn't serve gets no control and no _cells entry, so Cell
                // throws KeyNotFoundException for it.
                if (!assigned.Contains(window)) continue; // inert blank

                var booked = _board.At(terminal.Id, window);
                if (booked is not null)
                {
                    var slot = new Grid { RowSpacing = 2f, ColumnSpacing = 4f };
                    slot.Columns.Add(GridLength.Star(1));
                    slot.Columns.Add(GridLength.Star(1));
                    slot.Rows.Add(GridLength.Pixels(15));
                    slot.Rows.Add(GridLength.Pixels(13));
                    slot.Rows.Add(GridLength.Pixels(13));
                    slot.Rows.Add(GridLength.Pixels(26));
                    var number = new Label { Text = booked.ContainerNum, FontSize = 11.5f, Bold = true, Mono = true };
                    slot.Add(number, 0, 0, columnSpan: 2);

                    var confirmed = booked.Status == AppointmentStatus.Confirmed;
                    // A missed slot shows as a warning even when confirmed.
                    var missed = _board.IsMissed(booked);
                    var outcome = new Label
                    {
                        Text = missed ? AppointmentService.Missed(booked) : Appointments.Label(booked.Kind),
                        FontSize = 10.5f,
                        Color = missed ? tokens.StatusWarnText : confirmed ? tokens.StatusPassText : tokens.TextMuted
                    };
                    slot.Add(outcome, 1, 0, columnSpan: 2);
                    var reference = new Label
                    {
                        Text = booked.Ref + (confirmed ? " · confirmed" : ""),
                        FontSize = 10.5f, Mono = true, Color = confirmed ? tokens.StatusPassText : tokens.TextMuted
                    };
                    slot.Add(reference, 2, 0, columnSpan: 2);

                    // Copied so each button's handler keeps its own appointment's ref.
                    var appointmentRef = booked.Ref;
                    Button? confirm = null;
                    Button? cancel = null;
                    Button? move = null;
                    // A requested slot can be confirmed or cancelled. A confirmed one can only be
                    // moved, so Cancel never appears on it.
                    if (!confirmed)
                    {
                        confirm = new Button { Text = "Confirm", Variant = ButtonVariant.Secondary, FontSize = 11f };
                        confirm.Clicked += () => Confirm(appointmentRef);
                        slot.Add(confirm, 3, 0, columnSpan: 1);
                        cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary, FontSize = 11f };
                        cancel.Clicked += () => Cancel(appointmentRef);
                        slot.Add(cancel, 3, 1, columnSpan: 1);
                    }
                    else
                    {
                        move = new Button
                            { Text = Moving == booked.Ref ? "Moving…" : "Move", Variant = ButtonVariant.Secondary, FontSize = 11f };
                        move.Clicked += () => StartMove(appointmentRef);
                        slot.Add(move, 3, 0, columnSpan: 1);
                    }

                    var card = new Card { Padding = 5, Elevated = false };
                    card.Children.Add(slot);
                    _matrix.Add(card, r + 1, c + 1);

                    // Missed text is kept only for missed slots; a free cell stores just its
                    // Request button.
                    _cells[(terminal.Id, window)] = new AppointmentCell(booked, null, confirm, cancel, move,
                        missed ? outcome.Text : null, number, outcome, reference);
                    continue;
                }

                var terminalId = terminal.Id;
                // Hidden until Picked decides whether this cell may take the pick or the move.
                var button = new Button { Text = RequestHere, Variant = ButtonVariant.Secondary, IsVisible = false };
                button.Clicked += () => Request(terminalId, window);
                _matrix.Add(button, r + 1, c + 1);
                _cells[(terminal.Id, window)] = new AppointmentCell(null, button, null, null, null, null, null, null, null);
            }
        }
    }

    /// <summary>Heading on top, the outcome below it, then the matrix beside the needs list, the status line last.</summary>
    private Grid Compose()
    {
        var root = new Grid { Padding = 16f, RowSpacing = 4f };
        root.Columns.Add(GridLength.Star(1));
        root.Rows.Add(GridLength.Pixels(22));
        root.Rows.Add(GridLength.Pixels(18));

        root.Add(new TextBlock { Text = Title, FontSize = 15, Bold = true }, 0, 0);
        root.Add(_intro, 1, 0);

        var matrixCard = new Card { Padding = 8, Elevated = false };
        _matrixScroll.Content = _matrix;
        matrixCard.Children.Add(_matrixScroll);
        var arena = new Grid { Padding = 16f };
        arena.Columns.Add(GridLength.Star(1));
        arena.Rows.Add(GridLength.Star(1));
        arena.Add(matrixCard, 0, 0);

        var queueCard = new Grid { Padding = 16f, RowSpacing = 6 };
        queueCard.Columns.Add(GridLength.Star(1));
        queueCard.Rows.Add(GridLength.Pixels(16));
        queueCard.Rows.Add(GridLength.Pixels(16));
        queueCard.Rows.Add(GridLength.Star(1));
        queueCard.Add(new TextBlock { Text = "NEEDS AN APPOINTMENT", FontSize = 11, Bold = true, Tracking = 0.6f }, 0, 0);
        queueCard.Add(new TextBlock { Text = NeedsHint, FontSize = 11.5f }, 1, 0);
        queueCard.Add(Needs, 2, 0);
        // Shares the list's cell; it is not hit-testable, so clicks pass through to the cards
        // beneath it.
        queueCard.Add(_empty, 2, 0);
        var queue = new Card { Padding = 0, Elevated = false };
        queue.Children.Add(queueCard);

        var body = new Grid { ColumnSpacing = 0f };
        body.Columns.Add(GridLength.Star(1));
        body.Columns.Add(GridLength.Pixels(320));
        body.Rows.Add(GridLength.Star(1));
        body.Add(arena, 0, 0);
        body.Add(queue, 0, 1);

        var result = new Grid { Padding = 6f, ColumnSpacing = 10f };
        result.Columns.Add(GridLength.Pixels(0));
        result.Columns.Add(GridLength.Star(1));
        result.Rows.Add(GridLength.Star(1));
        result.Add(Message, 0, 1);

        _root.Columns.Add(GridLength.Star(1));
        _root.Rows.Add(GridLength.Pixels(70));
        _root.Rows.Add(GridLength.Pixels(MessageClosed));
        _root.Rows.Add(GridLength.Star(1));
        _root.Rows.Add(GridLength.Pixels(24));
        _root.Add(root, 0, 0);
        _root.Add(result, 1, 0);
        _root.Add(body, 2, 0);

        var statusRow = new Grid { Padding = 4f };
        statusRow.Columns.Add(GridLength.Pixels(12));
        statusRow.Columns.Add(GridLength.Star(1));
        statusRow.Rows.Add(GridLength.Star(1));
        statusRow.Add(_status, 0, 1);
        _root.Add(statusRow, 3, 0);
        return _root;
    }

    /// <summary>The pick's own shape: number, then size, line and terminal, then its last free day.</summary>
    private Card NeedCard(NeedsRow row)
    {
        var tokens = Theme.Current.Color;
        var container = row.Container;
        var body = new Grid { RowSpacing = 3f };
        body.Columns.Add(GridLength.Star(1));
        body.Rows.Add(GridLength.Pixels(16));
        body.Rows.Add(GridLength.Pixels(15));
        body.Rows.Add(GridLength.Pixels(15));

        body.Add(new TextBlock { Text = container.Num, FontSize = 12.5f, Bold = true }, 0, 0);
        body.Add(new TextBlock
        {
            Text = string.Join(" · ",
                new[] { container.Size, row.Line, row.Terminal.Length > 0 ? row.Terminal : "no terminal" }
                    .Where(s => s.Length > 0)),
            FontSize = 11.5f
        }, 1, 0);
        body.Add(new TextBlock
        {
            Text = container.LastFreeDay is { } day
                ? "Last free day " + day.ToString("d MMM", CultureInfo.InvariantCulture)
                : "No last free day",
            FontSize = 11.5f, Color = row.LastFreeDayDue ? tokens.StatusWarnText : tokens.TextMuted
        }, 2, 0);

        var card = new Card { Padding = 10 };
        // The accent border marks the pick. Picked calls Needs.Refresh so this is rebuilt whenever
        // the pick changes.
        if (row == Pick) card.BorderColor = tokens.Accent;
        card.Children.Add(body);
        return card;
    }

    public override void Layout()
    {
        _frame.Root.Arrange(Bounds);
        base.Layout();
        // The label has no height until a layout has arranged the new matrix. Until then, or while
        // the terminal isn't on the board, the request stays pending for a later layout.
        if (_scrollTo is { } terminalId && _terminalNames.TryGetValue(terminalId, out var label)
                                       && label.Bounds.Height > 0f)
        {
            _matrixScroll.ScrollIntoView(label.Bounds);
            _scrollTo = null;
        }
    }

    /// <summary>Whether the appointment is the one being moved.</summary>
    private bool IsMoving(Appointment appointment) => appointment.Ref == Moving;
}
