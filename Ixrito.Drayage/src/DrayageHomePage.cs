/*
 * Renders the drayage operations desk: a header with today's line and a dispatch button, a band of
 * four exception cards, a list of trips needing a driver, and bars for unbilled charges, all
 * inside a loaded page pattern. The constructor builds the controls once through Board, which also
 * fills the _cards, _unbilled and _tripLines lookups that every later paint reads by title or
 * label. Show writes an OperationsSnapshot into those controls; a null figure shows the no-figure
 * mark and the reason it is missing. RequeryAsync fetches a fresh snapshot and status line off the
 * UI thread, then calls Show on the frame dispatcher. Layout rebuilds the card grid when its
 * column count changes and resizes card rows to fit their notes, laying out a second time when
 * either changes.
 */
using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>The operations desk the module opens on.</summary>
public sealed class DrayageHomePage : Panel, ICollapseAware
{
    /// <summary>The measures an exception card is laid out with.</summary>
    public static class Measures
    {
        /// <summary>
        /// Card sizes in pixels. CardMinWidth drives ExceptionColumns, and CardMinHeight is both
        /// the first row height given to a placed row and the floor of ContentHeight.
        /// </summary>
        public const float CardMinWidth = 228f, CardMinHeight = 118f, Dot = 8f;
        public const float TitleSize = 12.5f, FigureSize = 24f, UnitSize = 11.5f;
        public const float NoteSize = 11.5f, NoteLineSpacing = 1.45f;
        /// <summary>
        /// CardGap and Gap read the current theme on every access, so a theme change is picked up
        /// at the next layout rather than frozen at start-up.
        /// </summary>
        public static float CardGap => Theme.Current.Spacing.L;
        public static float Gap => Theme.Current.Spacing.M;
        /// <summary>The space a card gives its title line above the figure, rounded up.</summary>
        public static float TitleRow => MathF.Ceiling(15.000001f);
    }

    /// <summary>One bordered box answering one question: the dot then the title, the figure over the note.</summary>
    private sealed class ExceptionCard
    {
        /// <summary>
        /// Three rows (title, figure, note) over two columns (dot, rest). The figure and note rows
        /// span both columns, so only the title row is indented by the dot.
        /// </summary>
        private readonly Grid _grid;

        public ExceptionCard(string title)
        {
            _grid = new Grid { RowSpacing = Measures.Gap, ColumnSpacing = Measures.Gap };
            _grid.Columns.Add(GridLength.Pixels(Measures.Dot));
            _grid.Columns.Add(GridLength.Star(1));
            _grid.Rows.Add(GridLength.Pixels(Measures.TitleRow));
            _grid.Rows.Add(GridLength.Pixels(Measures.FigureSize));
            _grid.Rows.Add(GridLength.Star(1));

            // The dot sits in the middle of three rows whose outer two are equal stars, which
            // centres it vertically within the title row.
            var mark = new Grid();
            mark.Columns.Add(GridLength.Pixels(Measures.Dot));
            mark.Rows.Add(GridLength.Star(1));
            mark.Rows.Add(GridLength.Pixels(Measures.Dot));
            mark.Rows.Add(GridLength.Star(1));
            mark.Add(Dot, 1, 0);
            _grid.Add(mark, 0, 0);

            // Title is assigned inside the Add call because it is a get-only property with no
            // initializer.
            _grid.Add(Title = new Label { Text = title, FontSize = Measures.TitleSize, Bold = true }, 0, 1);

            var quantity = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Measures.Gap };
            quantity.Children.Add(Count);
            quantity.Children.Add(Unit);
            // Grid.Add takes row, column, row span and column span; here the figure and its unit
            // take row 1 across both columns.
            _grid.Add(quantity, 1, 0, 1, 2);
            _grid.Add(Note, 2, 0, 1, 2);

            Root.Children.Add(_grid);
        }

        public Card Root { get; } = new();
        /// <summary>The marker the layout carries; its fill is the card's question once answered.</summary>
        public Ellipse Dot { get; } = new() { StrokeWidth = 0 };
        public Label Title { get; }
        /// <summary>The figure: a number, or the reason there is none.</summary>
        public Label Count { get; } = new() { FontSize = Measures.FigureSize, Bold = true, AutoSize = true, VerticalAlignment = Alignment.End };
        public Label Unit { get; } = new() { FontSize = Measures.UnitSize, AutoSize = true, VerticalAlignment = Alignment.End };

        public TextBlock Note { get; } = new()
        {
            FontSize = Measures.NoteSize,
            LineSpacing = Measures.NoteLineSpacing,
        };

        /// <summary>The height the card needs so its note is not clipped; never below
        /// <see cref="Measures.CardMinHeight"/>.</summary>
        public float ContentHeight => MathF.Max(Measures.CardMinHeight,
            2 * Root.Padding + Measures.TitleRow + Measures.FigureSize + 2 * Measures.Gap + NoteHeight);

        /// <summary>
        /// Uses at least one line, so an empty note still reserves 11.5 × 1.45 = 16.675 pixels and
        /// the figure row does not collapse onto the card's bottom edge.
        /// </summary>
        public float NoteHeight =>
            Math.Max(1, Note.LineCountForTest) * Measures.NoteSize * Measures.NoteLineSpacing;
    }

    /// <summary>
    /// Shown wherever a figure is null, whether in the header, a card count or an unbilled amount.
    /// </summary>
    public const string NoFigure = "—";
    public const string NoTripNeedsDriver = "Every current trip has a driver.";
    /// <summary>
    /// These titles are the keys of _cards and the order in which cards are placed; Show, Fill and
    /// Tone repeat them as literals, so a renamed title must change in every place or the
    /// dictionary lookup throws.
    /// </summary>
    public static IReadOnlyList<string> ExceptionTitles { get; } = new[]
    {"Trips without a driver", "Container numbers missing", "Unrated charge lines", "Chassis off-hire due"};
    public static IReadOnlyList<string> UnbilledLabels { get; } = new[] {"On quotes", "On bookings", "On orders"};

    private readonly PatternFrameV2 _frame;
    private readonly OperationsService? _service;
    private readonly TextBlock _today = new() { FontSize = 12 };
    private readonly Grid _body = new() { Padding = 16, RowSpacing = 8, AutoSize = true };
    private readonly TextBlock _status = new() { FontSize = 11.5f };
    /// <summary>
    /// Ordinal keys: titles and labels must match exactly, character for character.
    /// </summary>
    private readonly Dictionary<string, ExceptionCard> _cards = new(StringComparer.Ordinal);
    private readonly Grid _exceptions = new() { ColumnSpacing = Measures.CardGap, RowSpacing = Measures.CardGap };
    /// <summary>
    /// One amount text and one progress bar per entry in UnbilledLabels, filled by Board and
    /// written by Bar.
    /// </summary>
    private readonly Dictionary<string, (TextBlock Amount, ProgressBar Bar)> _unbilled = new(StringComparer.Ordinal);
    private readonly TextBlock _tripsEmpty = new() { FontSize = 12, Text = "No trip store is composed, so there is no board to count." };
    /// <summary>
    /// The five fixed rows of the trip list; Show overwrites them in place on each snapshot rather
    /// than adding or removing controls.
    /// </summary>
    private readonly List<(TextBlock Order, TextBlock Body, TextBlock Window)> _tripLines = new();
    /// <summary>
    /// Column count the exception grid was last built for. It starts at 0, so the first Layout
    /// always builds the grid, and SizeExceptionRows does nothing until then.
    /// </summary>
    private int _exceptionColumns;
    /// <summary>What the InfoBar above needs when it is open.</summary>
    private const float AlertHeight = 56f;
    /// <summary>
    /// Every figure and date is formatted with this culture, so the text does not change with the
    /// thread culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    public DrayageHomePage(OperationsService? service = null)
    {
        _service = service;
        OpenDispatch = new Button
        {
            Text = "Open dispatch",
            Variant = ButtonVariant.Secondary,
            AutoSize = true,
            Glyph = ModuleShell.GlyphFor("alt_route"),
        };
        // The shell receives the target module by name; with no subscriber the click does nothing.
        OpenDispatch.Clicked += () => NavigateRequested?.Invoke("Dispatch");
        GenerateInvoice = new Button { Text = "Generate an invoice", Variant = ButtonVariant.Secondary, Glyph = ModuleShell.GlyphFor("output") };
        GenerateInvoice.Clicked += () => NavigateRequested?.Invoke("Billing");

        // Board must run before the first Show, because it creates the cards, bars and trip lines
        // that Show looks up and the _body rows that ShowAlert resizes.
        _frame = PatternFrameV2.Build(PatternLibrary.LoadPattern("page"));
        _frame.Mount("content", Board());
        Children.Add(_frame.Root);

        // An all-null snapshot paints every card with the no-figure mark and its reason text,
        // leaves the trip list empty, closes the alert and zeroes the bars, until a real snapshot
        // arrives.
        Show(new OperationsSnapshot(DateOnly.FromDateTime(DateTime.Today), null, null, null, null, null, null, null, null, null, null, null));
    }

    /// <summary>The dispatcher the page returns to after a background read; a harness composing no shell sets none.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>The reader that fills the status line; null before a host composes it.</summary>
    public StatusLineService? StatusLine { get; init; }

    public string Status => _status.Text;

    /// <summary>What the page leaves undrawn for now.</summary>
    public IReadOnlyList<string> NotDrawn { get; } = new[]
    {"Exception cards: a card does not open its page (Dispatch, Bookings, Rates, Equipment) until the toolkit's Card is interactive (AB#3385)."};

    /// <summary>The announcement above the exceptions, shut until a figure asks for it.</summary>
    public InfoBar Alert { get; } = new() { Severity = InfoBarSeverity.Error, IsClosable = false, WrapMessage = true, IsOpen = false };

    /// <summary>The framework's <c>ICollapseAware</c> hook: the column width the shell hands in.</summary>
    public float CollapseWidth { get; set; }

    /// <summary>Asking the shell to open another module's page. The shell cannot see inside the panel,
    /// so it wires this to its own navigation.</summary>
    public event Action<string>? NavigateRequested;

    public Button OpenDispatch { get; }
    public Button GenerateInvoice { get; }
    public string TodayLine => _today.Text;

    public OperationsSnapshot Snapshot { get; private set; }
    public string Pattern => _frame.Pattern.Id;
    public IReadOnlyList<string> Problems => _frame.Problems;
    /// <summary>The card's leading dot: its tone once it counts something, the muted colour otherwise.</summary>
    public SKColor? DotColor(string title) => _cards[title].Dot.Fill;

    /// <summary>A card's layout parts.</summary>
    public (Card Root, UiElement Dot, UiElement Title, TextBlock Note) CardParts(string title)
    { var card = _cards[title]; return (card.Root, card.Dot, card.Title, card.Note); }
    /// <summary>
    /// Reads back the text a card currently shows; an unknown title throws from the dictionary
    /// indexer.
    /// </summary>
    public (string Count, string Unit, string Note) Card(string title) =>
        (_cards[title].Count.Text, _cards[title].Unit.Text, _cards[title].Note.Text);
    public (string Amount, float Percent) Unbilled(string label) =>
        (_unbilled[label].Amount.Text, _unbilled[label].Bar.Value);
    public string TripsEmpty => _tripsEmpty.Text;
    /// <summary>The lines painted onto the trip list, empty ones left out.</summary>
    public IReadOnlyList<(string Order, string Body, string Window)> TripLines =>
        new List<(string, string, string)>(_tripLines.Where(l => l.Order.Text.Length > 0)
           .Select(l => (l.Order.Text, l.Body.Text, l.Window.Text)));

    /// <summary>Asks the service again and reads the status line from the background, then puts the
    /// fresh snapshot up on the page's own dispatcher.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // Without a service there is nothing to ask, so the page keeps whatever it last showed.
        if (_service is null)
        {
            return;
        }
        // ConfigureAwait(false) lets both reads finish on any thread; no control is touched until
        // the switch back below.
        var snapshot = await _service.SnapshotAsync(ct).ConfigureAwait(false);
        var status = StatusLine is null ? "" : await StatusLine.ReadAsync(null, default).ConfigureAwait(false);
        // Moves back onto the page's dispatcher, so the status text and every control Show writes
        // are changed only there.
        await FrameSwitch.SwitchTo(Ui);
        _status.Text = status;
        Show(snapshot);
    }

    /// <summary>Paints a snapshot onto the header, the cards, the trip list and the unbilled bars.</summary>
    public void Show(OperationsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Snapshot = snapshot;
        // Example: 1234 orders reads "1,234 orders on the board"; a null count reads the no-figure
        // mark in its place.
        _today.Text = $"{snapshot.Today.ToString("ddd d MMM yyyy", Invariant)} · {Figure(snapshot.OrdersOnBoard)} orders on the board · {Figure(snapshot.TripsWithoutDriver)} current trips without a driver";
        Fill("Trips without a driver", snapshot.TripsWithoutDriver, "current trips", "No trip store is composed, so there is no board to count.",
            "The current trip is the first pending leg — the one the board shows against its order");
        // A null list is painted as empty here, but _tripsEmpty below still tells a null list
        // apart from an empty one.
        var trips = snapshot.NeedingDriver ?? Array.Empty<BoardTrip>();
        for (var i = 0; i < _tripLines.Count; i++)
        {
            var (order, body, window) = _tripLines[i];
            // Only the first five trips are shown; lines past the end of the list are blanked so
            // text from an earlier snapshot does not linger.
            var trip = i < trips.Count ? trips[i] : null;
            order.Text = trip?.OrderRef ?? "";
            body.Text = trip is null ? "" : $"{trip.Route}\n{trip.Leg} · {trip.Container}";
            window.Text = trip?.Window ?? "";
        }
        // The notice overlays the first trip line: null list means no store, an empty list means
        // every trip has a driver, and any trips clear the notice.
        _tripsEmpty.Text = snapshot.NeedingDriver is null ? "No trip store is composed, so there is no board to count."
            : trips.Count == 0 ? NoTripNeedsDriver : "";
        Fill("Container numbers missing", snapshot.ContainerNumbersMissing, "booking lines", "No booking store is composed.",
            "A booking cannot gate out a container without its number");
        Fill("Unrated charge lines", snapshot.UnratedChargeLines, "lines", "No charge store is composed.",
            "No active tariff matched. The line stays enterable and never blocks");
        Fill("Chassis off-hire due", snapshot.ChassisOffHireDue, "units",
            "No equipment store is composed, so no chassis is counted.", "Rental keeps accruing until they go back");
        // Runs after the cards so the alert band is sized from the same snapshot before the next
        // layout.
        ShowAlert(snapshot);
        // All three bars share one scale, so their lengths compare against each other.
        var scale = snapshot.UnbilledScale;
        Bar("On quotes", snapshot.UnbilledOnQuotes, scale);
        Bar("On bookings", snapshot.UnbilledOnBookings, scale);
        Bar("On orders", snapshot.UnbilledOnOrders, scale);
    }

    /// <summary>A figure with nothing behind it reads the no-figure mark instead.</summary>
    private static string Figure(int? n) => n?.ToString("N0", Invariant) ?? NoFigure;

    /// <summary>Fills one card: its dot, its count and unit, and the rule or the reason there is no count.</summary>
    private void Fill(string title, int? count, string unit, string whyNot, string rule)
    {
        var card = _cards[title];
        // Only a positive count colours the dot; zero and null both stay muted, so a muted dot
        // means either nothing to do or nothing counted.
        card.Dot.Fill = count is > 0 ? Tone(title) : Theme.Current.Color.TextMuted;
        card.Count.Text = count?.ToString("N0", Invariant) ?? NoFigure;
        // The unit is cleared when the count is null so the no-figure mark stands alone.
        card.Unit.Text = count is null ? "" : unit;
        // A null count shows why there is no figure; any count, including zero, shows the card's
        // rule instead.
        card.Note.Text = count is null ? whyNot : rule;
    }

    /// <summary>Each card's tone once it counts something.</summary>
    private static SKColor Tone(string title) => title switch
    {
        "Container numbers missing" => Theme.Current.Color.Accent,
        "Unrated charge lines" => Theme.Current.Color.StatusMismatch,
        _ => Theme.Current.Color.StatusWarnText,
    };

    /// <summary>Opens or shuts the announcement above the exceptions from the free-day and hold figures.</summary>
    private void ShowAlert(OperationsSnapshot snapshot)
    {
        // A null figure counts as zero, so missing data never opens the alert.
        var overdue = snapshot.AtOrPastLastFreeDay ?? 0;
        var held = snapshot.Held ?? 0;
        Alert.IsOpen = overdue > 0 || held > 0;
        // Row 0 of _body is the alert band: 56 pixels when open, 0 when shut so the exceptions
        // caption moves up. The guard covers a call before Board has added rows.
        if (_body.Rows.Count > 0)
        {
            _body.Rows[0] = GridLength.Pixels(Alert.IsOpen ? AlertHeight : 0);
        }
        // Example: overdue 1 reads "1 container is at or past…", overdue 3 reads "3 containers
        // are…". The title is set even when the alert is shut.
        Alert.Title = $"{overdue} {(overdue == 1 ? "container is" : "containers are")} at or past their last free day";
        Alert.Message = held != 0
            ? $"{held} {(held == 1 ? "is" : "are")} on a customs hold and cannot be appointed until the hold clears."
            : "Per diem is raised against the line once free time runs out.";
    }

    private void Bar(string label, decimal? amount, decimal scale)
    {
        var (text, bar) = _unbilled[label];
        text.Text = amount?.ToString("N2", Invariant) ?? NoFigure;
        // Value takes percent, not 0..1.
        bar.Value = amount is { } value && scale > 0 ? (float)(Math.Max(0m, value) / scale * 100m) : 0f;
    }

    // ---- painting --------------------------------------------------------------

    private Grid Board()
    {
        // Header grid: title and today's line on a 22-pixel row above an 18-pixel row, with a
        // 150-pixel right column.
        var grid = new Grid { Padding = 16, ColumnSpacing = 12, RowSpacing = 4 };
        grid.Columns.Add(GridLength.Star(1));
        grid.Columns.Add(GridLength.Pixels(150));
        grid.Rows.Add(GridLength.Pixels(22));
        grid.Rows.Add(GridLength.Pixels(18));
        grid.Add(new TextBlock { Text = "Operations", FontSize = 15, Bold = true }, 0, 0, 1, 1);
        grid.Add(_today, 1, 0, 1, 1);
        grid.Add(OpenDispatch, 0, 1, 2, 1);
        foreach (var title in ExceptionTitles)
        {
            _cards[title] = new ExceptionCard(title);
        }

        var unbilled = new Grid { RowSpacing = 4, ColumnSpacing = 8 };
        unbilled.Columns.Add(GridLength.Star(1));
        unbilled.Columns.Add(GridLength.Pixels(110));
        var row = 0;
        foreach (var label in UnbilledLabels)
        {
            unbilled.Rows.Add(GridLength.Pixels(18));
            unbilled.Rows.Add(GridLength.Pixels(6));
            unbilled.Rows.Add(GridLength.Pixels(10));
            var amount = new TextBlock { FontSize = 12, TextAlignment = Alignment.End };
            var bar = new ProgressBar { Minimum = 0, Maximum = 100 };
            unbilled.Add(new TextBlock { Text = label, FontSize = 12 }, row, 0, 1, 1);
            unbilled.Add(amount, row, 1);
            unbilled.Add(bar, row + 1, 0, 1, 2);
            _unbilled[label] = (amount, bar);
            row += 3;
        }
        // After three labels row is 9, the extra 30-pixel row that holds the invoice button.
        unbilled.Rows.Add(GridLength.Pixels(30));
        unbilled.Add(GenerateInvoice, row, 0, 1, 2);

        var lists = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        lists.Columns.Add(GridLength.Star(1.4f));
        lists.Columns.Add(GridLength.Star(1));
        lists.Rows.Add(GridLength.Pixels(14));
        lists.Rows.Add(GridLength.Star(1));
        lists.Add(Caption("Trips needing a driver"), 0, 0);
        lists.Add(Caption("Unbilled charges"), 0, 1);
        lists.Add(Framed(TripList()), 1, 0);
        lists.Add(Framed(unbilled), 1, 1);

        _body.Columns.Add(GridLength.Star(1));
        // The row order is relied on elsewhere: ShowAlert resizes row 0 and SizeExceptionRows
        // resizes row 2, the 112-pixel exceptions band.
        _body.Rows.Add(GridLength.Pixels(0)); // The announcement's band, held shut until a figure arrives.
        _body.Rows.Add(GridLength.Pixels(14));
        _body.Rows.Add(GridLength.Pixels(112));
        _body.Rows.Add(GridLength.Pixels(8));
        _body.Rows.Add(GridLength.Pixels(200));
        _body.Add(Alert, 0, 0);
        _body.Add(Caption("Exceptions"), 1, 0);
        _body.Add(_exceptions, 2, 0);
        _body.Add(lists, 4, 0);

        // Fixed 76-pixel header, scrolling body taking the rest, and a 26-pixel status bar at the
        // bottom.
        var root = new Grid { RowSpacing = 0, ColumnSpacing = 0, Columns = { GridLength.Star(1) },
                              Rows = { GridLength.Pixels(76), GridLength.Star(1), GridLength.Pixels(26) } };
        root.Add(grid, 0, 0);
        root.Add(new ScrollView { Content = _body }, 1, 0);
        var statusBar = new Grid { Padding = 4 };
        statusBar.Columns.Add(GridLength.Pixels(12));
        statusBar.Columns.Add(GridLength.Star(1));
        statusBar.Rows.Add(GridLength.Star(1));
        statusBar.Add(_status, 0, 1);
        root.Add(statusBar, 2, 0);
        return root;
    }

    private Grid TripList()
    {
        var grid = new Grid { RowSpacing = 4, ColumnSpacing = 10 };
        grid.Columns.Add(GridLength.Pixels(96));
        grid.Columns.Add(GridLength.Star(1));
        grid.Columns.Add(GridLength.Pixels(90));
        // Five lines, matching the most trips Show can paint.
        for (var i = 0; i < 5; i++)
        {
            grid.Rows.Add(GridLength.Pixels(32));
            var line = (new TextBlock { FontSize = 12 }, new TextBlock { FontSize = 11.5f }, new TextBlock { FontSize = 12, TextAlignment = Alignment.End });
            grid.Add(line.Item1, i, 0, 1, 1);
            grid.Add(line.Item2, i, 1, 1, 1);
            grid.Add(line.Item3, i, 2, 1, 1);
            _tripLines.Add(line);
        }
        // Added after the lines, in row 0 across all three columns, so it sits over the first trip
        // line.
        grid.Add(_tripsEmpty, 0, 0, 1, 3);
        return grid;
    }

    /// <summary>
    /// Captions are upper-cased with slight letter spacing.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 11, Bold = true, Tracking = 0.6f,
    };

    private static Card Framed(UiElement content) => new() { Padding = 12, Children = { content } };

    // ---- layout ----------------------------------------------------------------

    public override void Layout()
    {
        // The first pass gives _exceptions a real width to choose its column count from.
        _frame.Root.Arrange(Bounds);
        base.Layout();
        // The non-short-circuit | makes both methods run; with || the rows would not be resized in
        // the pass where the cards were placed again. A second arrange is needed only when either
        // changed.
        if (PlaceExceptionCards(_exceptions.Bounds.Width) | SizeExceptionRows())
        {
            _frame.Root.Arrange(Bounds);
            base.Layout();
        }
    }

    /// <summary>How many cards one grid row holds at this width, between one and all of them.</summary>
    public static int ExceptionColumns(float width) =>
        Math.Clamp((int)((width + Measures.CardGap) / (Measures.CardMinWidth + Measures.CardGap)), 1, ExceptionTitles.Count);

    private bool PlaceExceptionCards(float width)
    {
        var columns = ExceptionColumns(width);
        // Children are moved only when the column count changes, so an ordinary resize keeps the
        // current grid.
        if (columns == _exceptionColumns)
        {
            return false;
        }
        _exceptionColumns = columns;
        _exceptions.Children.Clear();
        _exceptions.Columns.Clear();
        _exceptions.Rows.Clear();
        for (var i = 0; i < columns; i++) _exceptions.Columns.Add(GridLength.Star(1));
        // Ceiling division: with 3 columns the 4 cards take 2 rows, the fourth alone in row 1,
        // column 0.
        var rows = (ExceptionTitles.Count + columns - 1) / columns;
        // Each row starts at the minimum card height; SizeExceptionRows then grows it to fit the
        // tallest note.
        for (var i = 0; i < rows; i++) _exceptions.Rows.Add(GridLength.Pixels(Measures.CardMinHeight));
        for (var i = 0; i < ExceptionTitles.Count; i++)
        {
            _exceptions.Add(_cards[ExceptionTitles[i]].Root, i / columns, i % columns);
        }
        return true;
    }

    private bool SizeExceptionRows()
    {
        if (_exceptionColumns == 0 || _body.Rows.Count < 3) return false;
        var changed = false;
        var height = 0f;
        for (var r = 0; r < _exceptions.Rows.Count; r++)
        {
            // Each row is sized to the tallest card it holds, so a long note in one card does not
            // clip.
            var needed = ExceptionTitles.Skip(r * _exceptionColumns).Take(_exceptionColumns).Max(t => _cards[t].ContentHeight);
            // The half-pixel tolerance keeps rounding noise from reporting a change and forcing a
            // second layout on every pass.
            if (Math.Abs(_exceptions.Rows[r].Value - needed) > 0.5f)
            {
                _exceptions.Rows[r] = GridLength.Pixels(needed);
                changed = true;
            }
            height += needed;
        }
        // Example: two rows of 118 with a gap of 16 make 252 pixels, written into the exceptions
        // band of _body.
        height += Measures.CardGap * (_exceptions.Rows.Count - 1);
        if (Math.Abs(_body.Rows[2].Value - height) > 0.5f) { _body.Rows[2] = GridLength.Pixels(height); changed = true; }
        return changed;
    }
}
