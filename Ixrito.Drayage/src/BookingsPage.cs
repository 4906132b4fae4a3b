using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The Bookings module's own screen — a plain class, reached only through
/// <see cref="ModuleShell.RecordsPage"/>. The booking is the firm's deal with a
/// customer (spec §7.2.1), and this is its working index, with the same toolbar,
/// search, page size, pager, selection and tick-box bulk action as Customers and
/// Suppliers.
///
/// The window is declared once, in <c>bookings.view.json</c>; this page MAPS it
/// and fills its grid from the repository (spec §488: no code writes an absent
/// field back).
///
/// <para>
/// A row's menu carries <c>edit</c> and <see cref="RaiseOrderCommand"/>, which
/// both ask the shell for the booking's editor; the raise-order action is refused
/// on a cancelled booking and on one whose containers are not all numbered.
/// </para>
/// </summary>
public sealed class BookingsPage : Grid, ICollapseAware
{
    /// <summary>The constant an action's handler reads; the contract's string, not a local one.</summary>
    public const string RaiseOrderCommand = "action-1";

    /// <summary>
    /// What the store-free page says where the firm would list its bookings —
    /// applied only when no service is wired, so the standalone-page mode's
    /// screen reads true about itself.
    /// </summary>
    public const string NoStore = "No database is connected, so there are no bookings to list.";

    /// <summary>
    /// What the page says when the bookings cannot be listed because Accounting
    /// is not composed in the host.
    /// </summary>
    public const string NotComposed = "Accounting is not composed in this host, so bookings cannot show their customers.";

    /// <summary>
    /// Null puts the page in the store-free mode: the empty message becomes NoStore, Add is
    /// disabled and editor requests are dropped.
    /// </summary>
    private readonly BookingService? _service;

    public BookingsPage(BookingService? service)
    {
        _service = service;
        View = new MainView(DrayageContracts.View("bookings.view.json"), new BookingRecords());

        // Bulk delete reuses this page's single delete, so each ticked row gets the same refusal
        // check and re-query as a one-row delete.
        Bulk = new BulkDelete(View, (row, ct) => DeleteAsync((BookingRow)row, ct: ct), task => Working?.Invoke(task));

        View.Frame.ActionInvoked += name =>
        {
            // Each branch runs only when a row is selected; an action with no selection does
            // nothing.
            if (name == "delete" && Selected is { } del) ConfirmDelete(del);
            if (name == "edit" && Selected is { } edit) RequestEditor(edit.Booking);
            // Raise-order opens the same editor as edit; the refusal for cancelled or unnumbered
            // bookings is applied by Refusal below, not here.
            if (name == RaiseOrderCommand && Selected is { } raise) RequestEditor(raise.Booking);
        };
        View.Frame.PrimaryInvoked += () => RequestEditor(null);
        // A change of selection redraws the band from the current Notice, so the warning stays in
        // place as the user moves between rows.
        View.List.SelectionChanged += _ => ShowNotice();

        // The grid's sorts, pinned to the projection's own numbers: value and
        // containers need their grouped line sum; reference is a prefixed string.
        SortBy("ref", r => RefNumber(r.Booking.Ref));
        // Tuples compare item by item, so containers sort by numbered count first and by line
        // count only to break ties, e.g. (2, 5) sorts before (3, 3).
        SortBy("ctrCell", r => (r.Numbered, r.ContainerLines));
        SortBy("valueCell", r => r.Value);

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(View, 0, 0);

        // Shows an empty list at once, so the empty message and the Add button's state are right
        // before the first requery finishes.
        Show([]);
    }

    /// <summary>The dispatcher the page's async work returns to before it touches the screen.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>The width under which the view collapses — the view's own.</summary>
    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    /// <summary>Raised with each piece of async work the page starts, for the host to run.</summary>
    public event Action<Task>? Working;

    public MainView View { get; }

    /// <summary>The standard tick-box bulk delete — one declaration here, identical to the other three modules (spec §8.8.6).</summary>
    public BulkDelete Bulk { get; }

    public MainViewFrame Frame => View.Frame;
    public DataGrid Grid => View.List;
    public BookingRow? Selected => View.Selected as BookingRow;

    /// <summary>The view blocks not yet drawn (spec §488).</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <summary>The open delete confirmation; <c>null</c> once it is gone.</summary>
    public Dialog? DeleteDialog { get; private set; }

    /// <summary>Re-query the bookings and their customer organizations honestly (spec §8.17.5: no optimistic patch).</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // The service is null in store-free mode: the list is then empty and no notice is raised,
        // and Show applies NoStore instead.
        IReadOnlyList<BookingRow> rows = [];
        string? notice = null;
        if (_service is not null)
            try { rows = await _service.ListAsync(ct).ConfigureAwait(false); }
            catch (AccountingNotComposedException) { notice = NotComposed; }

        // The list loads off the screen's thread; Notice and Show must run on it, since they touch
        // controls.
        await FrameSwitch.SwitchTo(Ui);
        // Notice has to be set before Show, because Show reads it for the empty message and the
        // Add button.
        Notice = notice;
        Show(rows);
    }

    /// <summary>
    /// What the page says when Accounting is not composed, so the bookings
    /// cannot be listed. Applied from <see cref="RequeryAsync"/> only, so a live
    /// replace in place can never stomp a fresh requery.
    /// </summary>
    public string? Notice { get; private set; }

    /// <summary>
    /// The refusal the last delete brought back (the system's own sentence), or
    /// <c>null</c> for a delete that worked or had not been tried.
    /// </summary>
    public string? Refusal { get; private set; }

    /// <summary>Fill the window from booking rows (spec §488: no field written back that is not there).</summary>
    public void Show(IReadOnlyList<BookingRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The store-free text wins over the notice; with a service, the Accounting notice takes
        // the place of the plain empty text.
        View.List.EmptyMessage = _service is not null ? Notice ?? "No booking yet." : NoStore;
        View.Show([.. rows]);

        var add = Frame.PrimaryButton;
        // Add is disabled when there is no store or when Accounting is missing, which matches the
        // gate in RequestEditor.
        if (add is not null) add.IsEnabled = _service is not null && Notice is null;
        ShowNotice();
    }

    /// <summary>
    /// Ask for the editor — <c>null</c> raises a booking, a row opens one. The
    /// shell composes the pane and fills it the way it fills the party, contact
    /// and lane ones. <paramref name="tab"/> names the tab the editor opens on.
    /// </summary>
    public event Action<Booking?, string?>? EditorRequested;

    public void RequestEditor(Booking? booking, string? tab = null)
    {
        // This gate stops an editor from opening, even from a row action, when there is no store
        // or Accounting is not composed.
        if (_service is not null && Notice is null) EditorRequested?.Invoke(booking, tab);
    }

    public override void Layout()
    {
        // The view fills the whole page. It is arranged before the base layout runs so its size is
        // set first.
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>Confirm the delete of one booking; the dialog's Delete runs <see cref="DeleteAsync"/>.</summary>
    public Dialog ConfirmDelete(BookingRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Subtle };
        var delete = new Button { Text = "Delete", Glyph = ModuleShell.GlyphFor("delete") };
        var dialog = new Dialog { Title = "Delete " + row.Booking.Ref + "?", TitleGlyph = ModuleShell.GlyphFor("delete"), Width = 420 };

        cancel.Clicked += dialog.Close;
        // The page does not await this delete; the task goes to the host through Working, and the
        // delete itself closes the dialog.
        delete.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog, default));

        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(delete);
        DeleteDialog = dialog;
        // With no scene the dialog is never shown, yet DeleteDialog still holds it until the close
        // callback clears it.
        Scene?.ShowDialog(dialog, () => DeleteDialog = null);
        return dialog;
    }

    /// <summary>Delete (spec §8.14.3): <see cref="BookingService.DeleteAsync(string, CancellationToken)"/>, then re-query; the refusal becomes the page's.</summary>
    public async Task DeleteAsync(BookingRow row, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // In store-free mode nothing is deleted and the dialog stays open.
        if (_service is null) return;

        // A null result means the delete went through; otherwise the result is the system's
        // sentence giving the refusal.
        var refusal = await _service.DeleteAsync(row.Booking.Ref, ct).ConfigureAwait(false);
        // This switch must come before the dialog closes and Refusal is set, because both touch
        // the screen.
        await FrameSwitch.SwitchTo(Ui);
        dialog?.Close();
        Refusal = refusal;
        // Only a delete that worked re-queries; a refused one leaves the list unchanged and shows
        // the rule note.
        if (refusal is null) await RequeryAsync(ct).ConfigureAwait(false);
        else Frame.ShowRuleNote(refusal);
    }

    /// <summary>The notice band from the notice, or cleared when there is none.</summary>
    private void ShowNotice()
    {
        if (Notice is not null) Frame.ShowNotice("Accounting not composed", Notice, InfoBarSeverity.Warning);
        else Frame.ShowNotice(null, null);
    }

    /// <summary>
    /// A booking's cell for a key, read where the grid reads it — the column's
    /// own selector, so the page's sorts and this agree. The keys are the
    /// projection's (<c>ref</c>, <c>custRef</c>, <c>customer</c>, <c>ssl</c>,
    /// <c>vessel</c>, <c>mbl</c>, <c>status</c>, <c>ctrCell</c>, <c>valueCell</c>),
    /// and unknown ones are the programmer's own mistake, flagged.
    /// </summary>
    public static string Cell(BookingRow row, string key) => BookingRecords.CellOf(row, key);

    /// <summary>
    /// A booking reference's sequence number, read wherever the screen reads
    /// <c>ref</c> — the digits a user reads as the number, so <c>12</c> and
    /// <c>LT0012</c> are the same fact; <c>-1</c> when the text carries no digits.
    /// </summary>
    public static long RefNumber(string reference)
    {
        // Takes every ASCII digit wherever it sits, so "LT0012" becomes 12 and "A1-B2" becomes 12;
        // a null reference gives -1.
        var digits = new string((reference ?? "").Where(char.IsAsciiDigit).ToArray());
        // With NumberStyles.None a digit run too long for a long fails TryParse, so it also comes
        // back as -1.
        return digits.Length > 0 && long.TryParse(digits,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var n) ? n : -1;
    }

    /// <summary>Sort a numeric bookings column by its own number, not its display string (spec §LEDGER S-15).</summary>
    private void SortBy<TKey>(string column, Func<BookingRow, TKey> key)
    {
        // A column missing from the view is skipped quietly, so a sort can name a column the
        // contract has left out.
        var c = Grid.Columns.FirstOrDefault(c => c.Id == column);
        // The grid hands over untyped rows; the cast assumes every row in this grid is a
        // BookingRow.
        if (c is not null) c.Comparer = Comparer<object>.Create((a, b) => Comparer<TKey>.Default.Compare(key((BookingRow)a), key((BookingRow)b)));
    }

    /// <summary>
    /// bookings.view.json's fields, read off the projection: cells, search,
    /// derived chip tokens, detail pairs, summary, status and action refusals.
    /// </summary>
    private sealed class BookingRecords : IMainViewRecords
    {
        /// <summary>
        /// A bulk delete is offered only for rows whose delete refusal, probed with
        /// BulkDelete.Probe, is null.
        /// </summary>
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        /// <summary>A line amount, the projection's own spelling — the catalogue's two decimals.</summary>
        private static string Money(decimal amount) => amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>An organization's label — its trading name, else its name; "not in Accounting" where there are none (spec §488).</summary>
        private static string Org(Ixrito.Drayage.Application.OrganizationSummary? org, string id) => org?.TradingName ?? org?.Name ?? (id.Length > 0 ? "not in Accounting" : "—");

        /// <summary>How a booking charges — the spec's own phrases.</summary>
        private static string InvoiceWhenLabel(Ixrito.Drayage.Application.InvoiceWhen when) => when switch
        {
            Ixrito.Drayage.Application.InvoiceWhen.UpFront => "Up front",
            Ixrito.Drayage.Application.InvoiceWhen.WhenAllOrdersDelivered => "When all orders delivered",
            _ => "On each order completed",
        };

        public string Cell(object row, string key) => CellOf((BookingRow)row, key);
        public static string CellOf(BookingRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var booking = r.Booking;
            return key switch
            {
                "ref" => booking.Ref,
                "custRef" or "custRefCell" => booking.CustomerRef.Length > 0 ? booking.CustomerRef : "—",
                "customer" => Org(r.Customer, booking.CustomerOrganizationId),
                "ssl" => Org(r.SteamshipLine, booking.SteamshipLineOrganizationId),
                "vessel" => booking.Vessel.Length > 0 ? booking.Vessel : "—",
                "mbl" => booking.Mbl.Length > 0 ? booking.Mbl : "—",
                "status" or "statusCell" => booking.Status.ToString(),
                // The spec reads an unnumbered line as an unnumbered container.
                "ctrCell" => r.ContainerLines == 0 ? "—" : $"{r.Numbered} of {r.ContainerLines}",
                "valueCell" => Money(r.Value),
                "invoiceWhen" => InvoiceWhenLabel(booking.InvoiceWhen),
                "eta" => booking.Eta?.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "—",
                "changedAt" => booking.ChangedAt?.ToString("d MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "—",
                // The pricing tier's own words: named (§8.8.3) or ad hoc, spot.
                "laneCell" => booking.LaneCode is { } ? r.Lane is { } lane ? (lane.Name.Length > 0 ? lane.Name : lane.Code) : booking.LaneCode : "ad hoc, spot",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in bookings.view.json.")
            };
        }

        public bool Matches(object row, string? search)
        {
            var r = (BookingRow)row;
            var text = search?.Trim() ?? "";
            // An empty or whitespace search matches every row. Vessel is skipped when it is empty.
            return text.Length == 0
                || r.Booking.Ref.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Booking.CustomerRef.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Booking.Mbl.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Booking.Vessel.Length > 0 && r.Booking.Vessel.Contains(text, StringComparison.OrdinalIgnoreCase)
                || CellOf(r, "customer").Contains(text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The chip token the view cannot name inline: the listed bookings'
        /// container count, or how many distinct customer references are shared
        /// among the listed bookings (spec §8.8.3).
        /// </summary>
        public string Derived(string token, IReadOnlyList<object> rows)
        {
            var all = rows.Cast<BookingRow>().ToList();
            return token switch
            {
                "bookingContainers" => all.Sum(r => r.ContainerLines).ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                "sharedRefs" => all.Where(r => r.SharesCustRef).Select(r => r.Booking.CustomerRef).Distinct(StringComparer.Ordinal).Count().ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                _ => "—"
            };
        }

        public string Pair(object row, MainViewPair pair)
        {
            var r = (BookingRow)row;
            var key = pair.Key;
            // A pair with a key reads the matching grid cell, so the detail and the column always
            // agree.
            if (key is not null) return CellOf(r, key);
            return pair.Label switch
            {
                "From quote" => r.Booking.FromQuoteRef ?? "raised directly",
                "Customer reference" => r.Booking.CustomerRef.Length > 0 ? r.Booking.CustomerRef : "none — spot work",
                "Lane" => CellOf(r, "laneCell"),
                "Containers" => r.ContainerLines.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "Numbers advised" => $"{r.Numbered} of {r.ContainerLines}",
                "Charge items" => r.ChargeCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "Value" => Money(r.Value),
                "Not yet invoiced" => $"{Money(r.NotYetInvoiced)} · {r.PendingCount} items",
                _ => pair.Literal
            };
        }

        public string Summary(object row)
        {
            var r = (BookingRow)row;
            var vessel = r.Booking.Vessel.Length > 0 ? " on " + r.Booking.Vessel : "";
            // The line is added only when the booking names a steamship line, so an unset id adds
            // nothing rather than "—".
            var line = r.Booking.SteamshipLineOrganizationId.Length > 0 ? ", " + CellOf(r, "ssl") : "";
            return $"{r.ContainerLines} containers for {CellOf(r, "customer")}{vessel}{line}.";
        }

        public string Status(object row) => ((BookingRow)row).Booking.Status.ToString();

        public string ActionLabel(object row, MainViewAction action) => action.Label;

        public string? Refusal(object row, MainViewAction action)
        {
            var r = (BookingRow)row;
            if (action.Name == "delete")
                return BookingService.DeleteRefusal(r.Booking, r.InvoicedCount > 0, r.OpenOrders);
            if (action.Name != RaiseOrderCommand) return null;

            // A refusal applies only if the view's action declares it. With no "Cancelled" rule, a
            // cancelled booking falls through to the number check.
            if (r.Booking.Status is BookingStatus.Cancelled
                && action.Refusals.FirstOrDefault(x => x.When.Contains("Cancelled", StringComparison.Ordinal)) is { } cancelled)
                return cancelled.Rule;

            // For example, 5 lines with 3 numbered gives missing 2, and "{missing}" in the rule
            // then reads "2".
            var missing = r.ContainerLines - r.Numbered;
            return missing > 0 && action.Refusals.FirstOrDefault(x => x.When.Contains("without a number", StringComparison.Ordinal))?.Rule is { } rule
                ? rule.Replace("{missing}", missing.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
                : null;
        }
    }
}
