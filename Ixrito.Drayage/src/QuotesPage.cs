using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>The quotes screen.</summary>
public sealed class QuotesPage : Grid, ICollapseAware
{
    private readonly QuoteService? _service;
    private readonly BookingService? _bookings;

    /// <remarks>
    /// One command serves both directions: the label and the refusals it shows are decided from the selected row.
    /// </remarks>
    public const string ConvertCommand = "action-1";

    public const string NoBookings = "Bookings are not stored in this host, so a quote cannot be booked.";

    public const string ConvertPriceSheetRule =
        "Converting a price sheet to a quote is not built yet (AB#3344).";

    public const string NoStore =
        "No database is connected, so there are no quotes to list.";

    public const string NotComposed =
        "Accounting is not composed in this host, so quotes cannot show their customers.";

    /// <summary>The context the screen returns to before it touches its controls.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>The width below which the view collapses.</summary>
    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    /// <summary>The screen, drawn from <c>quotes.view.json</c>.</summary>
    public MainView View { get; }

    /// <summary>Selected-row deletion for the screen.</summary>
    public BulkDelete Bulk { get; }

    /// <summary>The header, the search and the action buttons, projected on.</summary>
    public MainViewFrame Frame => View.Frame;

    /// <summary>The grid, projected on.</summary>
    public DataGrid Grid => View.List;

    /// <summary>The selected row, or <see langword="null"/> when none is.</summary>
    public QuoteRow? Selected => View.Selected as QuoteRow;

    /// <summary>The panel parts of the contract that <see cref="View"/> has no slot for.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <remarks>
    /// Raised when work that can fail has started, so whoever wired the screen can observe the task.
    /// </remarks>
    public event Action<Task>? Working;

    /// <remarks>
    /// Raised when a host must take over editing. The second argument names the tab to open on, or is
    /// <see langword="null"/>.
    /// </remarks>
    public event Action<Quote?, string?>? EditorRequested;

    /// <remarks>
    /// Raised after a quote has been booked, so a screen showing bookings knows to re-read.
    /// </remarks>
    public event Action? Booked;

    /// <summary>The notice shown instead of the quotes, or <see langword="null"/> when the service is composed.</summary>
    public string? Notice { get; private set; }

    /// <summary>The last refusal reported by a deletion, or <see langword="null"/>.</summary>
    public string? Refusal { get; private set; }

    /// <summary>The delete confirmation dialog while it is open.</summary>
    public Dialog? DeleteDialog { get; private set; }

    /// <param name="service">The composed service, or <see langword="null"/> when no store is connected.</param>
    public QuotesPage(QuoteService? service, BookingService? bookings = null)
    {
        _service = service;
        _bookings = bookings;

        var canBook = bookings is not null;

        var records = new QuoteRecords(canBook);

        View = new MainView(DrayageContracts.View("quotes.view.json"), records);

        Bulk = new BulkDelete(
            View,
            (row, ct) => DeleteAsync((QuoteRow)row, null, ct),
            t => Working?.Invoke(t));

        // The rows are read from what is selected rather than captured.
        View.Frame.ActionInvoked += name =>
        {
            // Each action also needs a selected row: with nothing selected, pressing delete,
            // convert or edit does nothing. Delete is checked first, so a name that matched two
            // branches would go to delete.
            if (name == "delete" && Selected is { } doomed)
                ConfirmDelete(doomed);
            else if (name == ConvertCommand && Selected is { } target)
                Working?.Invoke(BookAsync(target));
            else if (name == "edit" && Selected is { } open)
                RequestEditor(open.Quote);
        };
        View.Frame.PrimaryInvoked += () => RequestEditor(null);
        View.List.SelectionChanged += _ => ShowNotice();

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));

        Add(View, 0, 0, 1, 1);
        // Starts with an empty list so the empty message and the primary button state are set
        // before the first query.
        Show([]);
    }

    /// <inheritdoc />
    public override void Layout()
    {
        // The view is arranged to the full bounds before the base layout runs.
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>Asks, presents and awaits, the way the other screens do.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // Without a service the list stays empty and no notice is set; Show then picks NoStore as
        // the empty message.
        var rows = (IReadOnlyList<QuoteRow>)Array.Empty<QuoteRow>();
        string? notice = null;
        if (_service is not null)
        {
            try
            {
                rows = await _service.ListAsync(ct).ConfigureAwait(false);
            }
            catch (AccountingNotComposedException)
            {
                // Only a missing Accounting composition becomes a notice. Any other failure from
                // ListAsync propagates to the caller, and the screen keeps its earlier rows.
                notice = NotComposed;
            }
        }

        // ListAsync resumes off the UI context because of ConfigureAwait(false), so Notice and the
        // controls are only set after switching back.
        await FrameSwitch.SwitchTo(Ui);
        Notice = notice;
        Show(rows);
    }

    /// <summary>Shows the quotes, with the notice standing in for the list when the service is not composed.</summary>
    public void Show(IReadOnlyList<QuoteRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // The order matters: no store comes first, then the composition notice, then the plain
        // empty text.
        View.List.EmptyMessage = _service is null ? NoStore : Notice ?? "No quote yet.";
        View.Show(rows.ToArray());

        // A quote is to be made somewhere it can be pressed, and nowhere it cannot.
        if (Frame.PrimaryButton is not null)
            Frame.PrimaryButton.IsEnabled = _service is not null && Notice is null;

        ShowNotice();
    }

    /// <summary>
    /// Asks the host to take over editing. Ignored without a service and in notice mode.
    /// </summary>
    public void RequestEditor(Quote? quote, string? tab = null)
    {
        // Ignored without a service and in notice mode.
        if (_service is not null && Notice is null)
            EditorRequested?.Invoke(quote, tab);
    }

    /// <summary>
    /// Offers the screen's own delete confirmation for the quote.
    /// </summary>
    public Dialog ConfirmDelete(QuoteRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var dialog = new Dialog
        {
            Title = $"Delete {row.Quote.Ref}?",
            TitleGlyph = ModuleShell.GlyphFor("delete"),
            Width = 420,
        };
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        var confirm = new Button { Text = "Delete", Variant = ButtonVariant.Primary, Glyph = ModuleShell.GlyphFor("delete") };
        cancel.Clicked += dialog.Close;
        confirm.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog));
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(confirm);

        // DeleteDialog is cleared by the scene's close callback. When Scene is null the dialog is
        // never shown, and DeleteDialog keeps it.
        DeleteDialog = dialog;
        Scene?.ShowDialog(dialog, () => DeleteDialog = null);
        return dialog;
    }

    /// <summary>Deletes the quote, showing the refusal where the server turns it away.</summary>
    public async Task DeleteAsync(QuoteRow row, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_service is null)
            return;

        // A null refusal means the server deleted the quote. Any text is the reason it was
        // refused.
        var refusal = await _service.DeleteAsync(row.Quote.Ref, ct).ConfigureAwait(false);
        // Back on the UI context before anything below touches the UI.
        await FrameSwitch.SwitchTo(Ui);
        // The dialog closes whether or not the delete was refused, so a refusal shows as a rule
        // note on the frame, not inside the dialog.
        dialog?.Close();
        Refusal = refusal;

        // Only a successful delete re-reads the list. A refused quote stays as it is.
        if (refusal is null)
            await RequeryAsync(ct).ConfigureAwait(false);
        else
            Frame.ShowRuleNote(refusal);
    }

    /// <summary>The notice the last conversion ended with, or <see langword="null"/>.</summary>
    public string? BookingOutcome { get; private set; }

    /// <summary>Converts the selected quote to a booking, reporting the outcome by name.</summary>
    public async Task BookAsync(QuoteRow row, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_bookings is null)
            return;

        var outcome = await _bookings.ConvertAsync(row.Quote.Ref, ct).ConfigureAwait(false);

        // Off the awaiting context before the notices below read these, and again after the re-read swaps back.
        await FrameSwitch.SwitchTo(Ui);
        // With no refusal the message names the new booking. For example, a booking with ref B-17
        // reads "Booked as B-17.".
        BookingOutcome = outcome.Refusal is null ? $"Booked as {outcome.Booking.Ref}." : outcome.Refusal;
        // Stored decides whether Booked fires and the list is re-read. A refusal without Stored
        // leaves both screens untouched.
        if (outcome.Stored)
        {
            // Booked is raised before the re-read, so listeners react while this list still shows
            // the old rows.
            Booked?.Invoke();
            await RequeryAsync(ct).ConfigureAwait(false);
        }

        await FrameSwitch.SwitchTo(Ui);
        Frame.ShowNotice(
            outcome.Stored ? "Booked" : "Cannot book",
            BookingOutcome,
            outcome.Stored ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    /// <summary>The notices that apply to whatever is showing: the composition's, then the selected quote's.</summary>
    private void ShowNotice()
    {
        // The composition notice takes priority over the selected quote's warning, so a past-valid
        // quote shows nothing extra in notice mode.
        if (Notice is not null)
        {
            Frame.ShowNotice("Accounting not composed", Notice, InfoBarSeverity.Warning);
        }
        else if (Selected is { PastValid: true } overdue)
        {
            Frame.ShowNotice(
                "Past its valid date",
                $"Valid until {overdue.Quote.ValidUntil:d MMM yyyy}. Mark it expired, or return it to draft and re-price it.",
                InfoBarSeverity.Warning);
        }
        else
        {
            // Clears any notice when neither case applies, for example after the selection moves
            // off an overdue quote.
            Frame.ShowNotice(null, null);
        }
    }

    /// <summary>A cell of the displayed row, by the key the view's pair names; a test surface for the projected values.</summary>
    public static string Cell(QuoteRow row, string key) => QuoteRecords.CellOf(row, key);

    /// <summary>The contract's values, wired to the view's paths and keys.</summary>
    private sealed class QuoteRecords(bool canBook) : IMainViewRecords
    {
        /// <summary>Delete over the view's one filter, which asks nothing.</summary>
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        private static string KindLabel(QuoteKind kind) => kind switch
        {
            QuoteKind.PriceSheet => "Price sheet",
            _ => "Quote",
        };

        /// <summary>
        /// Invariant two-decimal grouping: 1234.5 becomes "1,234.50" in every culture.
        /// </summary>
        private static string Money(decimal amount) => amount.ToString("N2", CultureInfo.InvariantCulture);

        /// <inheritdoc />
        public string Cell(object row, string key) => CellOf((QuoteRow)row, key);

        /// <summary>
        /// The cell a key names, given the row.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The key is not one <c>quotes.view.json</c> projects.</exception>
        public static string CellOf(QuoteRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var q = r.Quote;
            return key switch
            {
                "ref" or "refCell" => q.Ref,
                "kind" or "kindCell" => KindLabel(q.Kind),
                "customer" or "customerId" => r.Customer?.TradingName ?? r.Customer?.Name
                    ?? (q.CustomerOrganizationId.Length > 0 ? "not in Accounting" : "—"),
                "lane" or "laneCell" => q.LaneCode is null ? "ad hoc"
                    : r.Lane is { } l && l.Name.Length > 0 ? l.Name : r.Lane?.Code ?? q.LaneCode,
                "status" or "statusCell" => r.PastValid ? $"{q.Status} · past valid" : q.Status.ToString(),
                "containersExpected" or "ctrCell" => q.ContainersExpected == 0 ? "—" : q.ContainersExpected.ToString(CultureInfo.InvariantCulture),
                "value" or "valueCell" => Money(r.Value),
                "valid" => q.ValidUntil?.ToString("d MMM yyyy", CultureInfo.InvariantCulture) ?? "—",
                "changedAt" => q.ChangedAt?.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture) ?? "—",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in quotes.view.json.")
            };
        }

        /// <summary>Searching the ref, the generating customer and the customer's trading name.</summary>
        public bool Matches(object row, string? search)
        {
            var r = (QuoteRow)row;
            // A null or blank search matches every row.
            var text = search?.Trim() ?? string.Empty;
            return text.Length == 0
                || r.Quote.Ref.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Quote.CustomerRef.Contains(text, StringComparison.OrdinalIgnoreCase)
                || CellOf(r, "customer").Contains(text, StringComparison.OrdinalIgnoreCase);
        }

        public string Derived(string token, IReadOnlyList<object> rows)
        {
            var list = rows.Cast<QuoteRow>().ToList();
            return token switch
            {
                "quotes" => list.Count(r => r.Quote.Kind == QuoteKind.Quote).ToString("N0"),
                "priceSheets" => list.Count(r => r.Quote.Kind == QuoteKind.PriceSheet).ToString("N0"),
                "containersQuoted" => list.Sum(r => r.Quote.ContainersExpected).ToString("N0"),
                _ => "—",
            };
        }

        public string Pair(object row, MainViewPair pair)
        {
            var r = (QuoteRow)row;
            // A pair with a key is always read as that cell. The label is only consulted for
            // keyless pairs.
            if (pair.Key is { } key)
                return CellOf(r, key);

            return pair.Label switch
            {
                "Lane" => CellOf(r, "laneCell"),
                "Charge items" => r.ChargeCount.ToString(CultureInfo.InvariantCulture),
                "Value" => Money(r.Value),
                "Not yet invoiced" => $"{Money(r.NotYetInvoiced)} · {r.PendingCount} items",
                _ => pair.Literal,
            };
        }

        public string Summary(object row)
        {
            var r = (QuoteRow)row;
            return $"{KindLabel(r.Quote.Kind)} for {CellOf(r, "customer")}. Lane {CellOf(r, "laneCell")}.";
        }

        public string Status(object row) => ((QuoteRow)row).Quote.Status.ToString();

        /// <summary>Both actions share one command in <c>quotes.view.json</c>, so the label is chosen by what is selected.</summary>
        public string ActionLabel(object row, MainViewAction action)
        {
            if (action.Name != ConvertCommand)
                return action.Label;

            // Everything other than a price sheet is labelled as a booking.
            return ((QuoteRow)row).Quote.Kind != QuoteKind.PriceSheet ? "Create booking" : "Convert to a quote";
        }

        /// <inheritdoc />
        /// <remarks>
        /// A booked quote cannot be deleted. Converting refuses an expired or converted quote with the rule the view
        /// names, a price sheet, a host without bookings, and any quote that is not accepted.
        /// </remarks>
        public string? Refusal(object row, MainViewAction action)
        {
            var q = ((QuoteRow)row).Quote;

            // Delete is refused only for a converted quote. Every other status can be deleted.
            if (action.Name == "delete")
                return q.Status == QuoteStatus.Converted
                    ? $"Already booked as {q.BookingRef ?? "a booking"}. A booked quote cannot be deleted."
                    : null;

            if (action.Name != ConvertCommand)
                return null;

            // Expired and converted quotes use the view's own rule text when it has one. If the
            // view has no matching rule, the checks below still apply.
            if (q.Status == QuoteStatus.Expired)
            {
                var refusal = action.Refusals.FirstOrDefault(x => x.When.Contains("Expired", StringComparison.Ordinal));
                if (refusal is not null)
                    return refusal.Rule.Replace("{valid}", q.ValidUntil?.ToString("d MMM yyyy", CultureInfo.InvariantCulture) ?? "its valid date", StringComparison.Ordinal);
            }

            if (q.Status == QuoteStatus.Converted)
            {
                var refusal = action.Refusals.FirstOrDefault(x => x.When.Contains("Converted", StringComparison.Ordinal));
                if (refusal is not null)
                    return refusal.Rule.Replace("{booking.ref}", q.BookingRef ?? "a booking", StringComparison.Ordinal);
            }

            // A price sheet is refused before the host check, so it gets this reason even without
            // bookings.
            if (q.Kind == QuoteKind.PriceSheet)
                return ConvertPriceSheetRule;

            // canBook was fixed at construction from whether a BookingService was given.
            if (!canBook)
                return NoBookings;

            // Only an accepted quote passes. The view's "Accepted" rule is preferred over the
            // fixed text.
            return q.Status == QuoteStatus.Accepted
                ? null
                : action.Refusals.FirstOrDefault(x => x.When.Contains("Accepted", StringComparison.Ordinal))?.Rule
                    ?? "Only an accepted quote can be booked.";
        }
    }
}
