using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The <c>Orders</c> module page: its records, the bound copy of its screen
/// (<c>orders.view.json</c>), and the orders it was handed. It rides on <see cref="MainView"/>
/// alone; this file holds the order projection, its copy bindings, its filter and its actions,
/// and nothing that reads the data store itself.
/// </summary>
public sealed class OrdersPage : Grid, ICollapseAware
{
    /// <summary>Shown in the status column for a row with none, so it stays apart from a status.</summary>
    public const string NoStatus = "No container record";

    /// <summary>The command the detail panel's add-a-trip action carries; the host registers a handler for it.</summary>
    public const string AddTripCommand = "action-1";

    /// <summary>What the grid says before a data store has been connected at all.</summary>
    public const string NoStore = "No database is connected, so there are no orders to list.";

    /// <summary>What the grid says when the service reported the accounting component was not composed.</summary>
    public const string NotComposed = "Accounting is not composed in this host, so orders cannot show their customers.";

    private readonly OrderService? _service;

    /// <summary>Raised with each delete the page starts, so the host can observe it.</summary>
    public event System.Action<Task>? Working;

    /// <summary>Set when the last search found accounting not composed, if it did.</summary>
    public string? Notice { get; private set; }

    /// <summary>The last delete attempt's rule, if it was refused.</summary>
    public string? Refusal { get; private set; }

    public OrdersPage(OrderService? service)
    {
        _service = service;
        View = new MainView(DrayageContracts.View("orders.view.json"), new OrderRecords());
        // The bulk path passes no dialog, so each row deletes without closing a confirmation, and
        // every row's task is reported through Working just like a single delete.
        Bulk = new BulkDelete(View, (row, ct) => DeleteAsync((OrderRow)row, null, ct), task => Working?.Invoke(task));

        View.Frame.ActionInvoked += name =>
        {
            // Each action needs a selected row; with none the click does nothing, and the
            // add-a-trip action opens the editor on the trips pane instead of the editor's own.
            if ("delete" == name && Selected is { } marked) { ConfirmDelete(marked); }
            else if ("edit" == name && Selected is { } edited) { RequestEditor(edited.Order); }
            else if (name == AddTripCommand && Selected is { } heading) { RequestEditor(heading.Order, TripsTab); }
        };
        // The notice bar is redrawn on every selection change, so the accounting warning stays up
        // while Notice is set.
        View.List.SelectionChanged += _ => ShowNotice();

        RowSpacing = 0; ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(View, 0, 0);

        // Starts with an empty list so the empty message, no store or no order yet, shows before
        // the first search.
        Show([]);
    }

    public MainView View { get; }

    /// <summary>The width below which the page collapses, as its view holds it.</summary>
    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    /// <summary>Selection, gestures, confirmation and the per-row delete, in the one place the three pages wrote alike.</summary>
    public BulkDelete Bulk { get; }

    /// <summary>The page's own Header/Filter/List/Actions frame, where the screen's <c>actions</c> bind.</summary>
    public MainViewFrame Frame => View.Frame;

    /// <summary>The records behind it.</summary>
    public DataGrid Grid => View.List;

    /// <summary>The row behind the grid's current row, null before one was handed.</summary>
    public OrderRow? Selected => View.Selected as OrderRow;

    /// <summary>What the reading side leaves blank.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <summary>The confirmation currently open, so a test need not hunt it, or null.</summary>
    public Dialog? DeleteDialog { get; private set; }

    /// <param name="ct">Stops the search, should the host decide it has waited long enough.</param>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        IReadOnlyList<OrderRow> rows = [];
        string? notice = null;
        if (_service is not null)
        {
            // Only the not-composed case is caught and turned into a notice with an empty list;
            // any other failure, including cancellation, propagates to the caller and leaves the
            // grid as it was.
            try { rows = await _service.ListAsync(ct).ConfigureAwait(false); }
            catch (AccountingNotComposedException) { notice = NotComposed; }
        }
        // The service call resumes off the UI thread because of ConfigureAwait(false), so this
        // switch must come before Notice, the grid or the notice bar are touched.
        await FrameSwitch.SwitchTo(Ui);
        // Notice is set before Show because Show reads it for the empty message and the notice
        // bar; in the other order a failed search would show the previous search's text.
        Notice = notice; Show(rows);
    }

    public FrameDispatcher? Ui { get; set; }

    /// <summary>Fills the grid and its title from a set of rows. Paging is the host's, not this page's.</summary>
    public void Show(IReadOnlyList<OrderRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // No store wins over the notice, and the notice wins over the ordinary empty text, so an
        // empty grid says why it is empty.
        View.List.EmptyMessage = _service is null
            ? NoStore
            : Notice ?? "No order yet. Raise one from its booking.";
        View.Show(rows.Cast<object>().ToArray());
        ShowNotice();
    }

    /// <summary>
    /// Asks the host to open its order editor with the row's order, and the workbench pane the
    /// page wishes to see, <c>null</c> for its own. A no-op with no service, where there is no
    /// order to edit, nor a store to ask.
    /// </summary>
    public void RequestEditor(Order order, string? tab = null)
    {
        if (_service is not null) { EditorRequested?.Invoke(order, tab); }
    }

    public event Action<Order, string?>? EditorRequested;

    /// <summary>The pane a related-rows heading's add-a-trip uses, so the editor opens on it.</summary>
    public const string TripsTab = "Trips";

    /// <inheritdoc />
    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>
    /// Opens the confirmation the destructive delete action asks for, showing <paramref name="row"/>'s
    /// reference.
    /// </summary>
    public Dialog ConfirmDelete(OrderRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var dialog = new Dialog { Title = $"Delete {row.Order.Ref}?", TitleGlyph = ModuleShell.GlyphFor("delete"), Width = 420 };
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        var confirm = new Button { Text = "Delete", Variant = ButtonVariant.Destructive, Glyph = ModuleShell.GlyphFor("delete") };
        cancel.Clicked += dialog.Close;
        // The delete task is handed to the host instead of awaited here, so the click handler
        // returns at once and the dialog closes only once the service answers.
        confirm.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog));
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(confirm);
        DeleteDialog = dialog;
        // The dialog is published before it is shown and cleared when it closes; with no scene it
        // is never shown but DeleteDialog still holds it.
        Scene?.ShowDialog(dialog, () => DeleteDialog = null);
        return dialog;
    }

    /// <summary>Deletes and waits at the host, closing <paramref name="dialog"/> with the result, success or refusal.</summary>
    public async Task DeleteAsync(OrderRow row, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // With no service there is nothing to delete, so the dialog stays open and Refusal keeps
        // its last value.
        if (_service is null) { return; }
        var refusal = await _service.DeleteAsync(row.Order.Ref, ct).ConfigureAwait(false);
        // Same rule as in RequeryAsync: the dialog, Refusal and the rule note are UI state, so
        // they are only touched after returning to the dispatcher.
        await FrameSwitch.SwitchTo(Ui);
        dialog?.Close();
        Refusal = refusal;
        // A successful delete requeries with the same token, so cancelling after the delete has
        // gone through can still stop the refresh and leave the deleted row on screen.
        if (refusal is null) { await RequeryAsync(ct).ConfigureAwait(false); } else { Frame.ShowRuleNote(refusal); }
    }

    private void ShowNotice()
    {
        if (Notice is not null) { Frame.ShowNotice("Accounting not composed", Notice, InfoBarSeverity.Warning); }
        else { Frame.ShowNotice(null, null, null); }
    }

    /// <summary>Cell text for one key of <c>orders.view.json</c>'s <c>grid</c>.</summary>
    public static string Cell(OrderRow row, string key) => OrderRecords.CellOf(row, key);

    /// <summary>
    /// The records <c>orders.view.json</c> binds to. Nothing here reads the data store: the
    /// bindings were handed the rows, as they are handed everywhere, and the one derived value
    /// the screen asks for is arithmetic over the same held rows.
    /// </summary>
    private sealed class OrderRecords : IMainViewRecords
    {
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        /// <summary>The amounts as this page lists them.</summary>
        private static string Money(decimal amount) => amount.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>Text a caller binds a cell to, by row and key.</summary>
        public string Cell(object row, string key) => CellOf((OrderRow)row, key);

        /// <summary>The lane's name, else its code, else nothing was asked of one.</summary>
        private static string LaneName(OrderRow r) => r.Order.LaneCode is null
            ? "ad hoc, spot"
            : r.Lane is { } lane
                ? lane.Name.Length > 0 ? lane.Name : lane.Code
                : r.Order.LaneCode;

        public static string CellOf(OrderRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var order = r.Order;
            return key switch
            {
                "wo" => order.Ref,
                "customer" or "customerId" => r.Customer?.TradingName ?? r.Customer?.Name
                    ?? (order.CustomerOrganizationId.Length == 0 ? "—" : "not in Accounting"),
                "ctrCell" => r.Numbers.FirstOrDefault() is { Length: > 0 } first
                    ? order.IsTwin ? first + " +1" : first : "—",
                "tripCell" => r.CurrentTrip is { } current ? Trips.Label(current.Type) : "—",
                "driverCell" => r.CurrentTrip is not { } now ? "—"
                    : now.NeedsDriver ? "unassigned"
                    : r.TripList.FirstOrDefault(t => t.Trip.Ref == now.Ref)?.Driver ?? now.DriverId!,
                "statusCell" or "status" => r.Status is not { } status ? NoStatus : Order.Label(status),
                "valueCell" => Money(r.Value),
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in orders.view.json."),
            };
        }

        /// <summary>The search box's rule: the reference, the booking it came from, any container number or the customer, case-insensitively.</summary>
        public bool Matches(object row, string search)
        {
            var r = (OrderRow)row;
            // A null or all-space search matches every row.
            var text = search?.Trim() ?? "";
            if (text.Length == 0) { return true; }
            return r.Order.Ref.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Order.BookingRef.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Numbers.Any(number => number.Contains(text, StringComparison.OrdinalIgnoreCase))
                || CellOf(r, "customer").Contains(text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The figures the grid's <c>derived</c> hints ask for, over the rows in view.</summary>
        public string Derived(string token, IReadOnlyList<object> rows) => token switch
        {
            "tripsWithoutDriver" => rows.Cast<OrderRow>().Count(r => r.CurrentTrip is { NeedsDriver: true })
                .ToString("N0", CultureInfo.InvariantCulture),
            "chargesTotal" => Money(rows.Cast<OrderRow>().Sum(r => r.Value)),
            _ => "—",
        };

        /// <summary>A property pair: a copy-bound place in the row, else by its label, else its literal.</summary>
        public string Pair(object row, MainViewPair pair)
        {
            var r = (OrderRow)row;
            // A pair with a key reads through CellOf, so an unknown key throws here too.
            if (pair.Key is { } key) { return CellOf(r, key); }
            return pair.Label switch
            {
                "From booking" => r.Order.BookingRef,
                "Lane" => LaneName(r),
                "Last changed" => r.Order.ChangedAt?.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture) ?? (string?)"—",
                "Charge items" => r.ChargeCount.ToString(CultureInfo.InvariantCulture),
                "Value" => Money(r.Value),
                "Not yet invoiced" => $"{Money(r.NotYetInvoiced)} · {r.PendingCount} items",
                _ => pair.Literal,
            };
        }

        /// <summary>What the header's line under the title says about the row, as one sentence.</summary>
        public string Summary(object row)
        {
            var r = (OrderRow)row;
            var size = r.Order.IsTwin ? "Two containers on a twin chassis" : "One container";
            var trip = r.CurrentTrip is { } current ? Trips.Label(current.Type) : "none active";
            return $"{size} for {CellOf(r, "customer")} on {LaneName(r)}. {r.TripCount} trips, {trip}.";
        }

        /// <summary>The grid's status column: the row's own status, by its own label.</summary>
        public string Status(object row)
            => ((OrderRow)row).Status is { } status ? Order.Label(status) : NoStatus;

        /// <summary>A section's grid, where it has one: the order's containers or its trips.</summary>
        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section) => section.Label switch
        {
            "Containers" => [.. ((OrderRow)row).Numbers.Select((number, i) => new[] { number, "—", (i + 1).ToString(CultureInfo.InvariantCulture) })],
            TripsTab => [.. ((OrderRow)row).TripList.Select(t => new[]
            {
                $"{t.Trip.Seq}. {Trips.Label(t.Trip.Type)} · {t.Route}", t.Trip.Status.ToString(), t.Trip.NeedsDriver ? "no driver" : t.Driver ?? t.Trip.DriverId ?? "—",
            })],
            _ => [],
        };

        /// <summary>The rule behind each action's member: a trip enters no order whose container is back, and a delete answers to the order's trips and charges.</summary>
        public string? Refusal(object row, MainViewAction action)
        {
            var r = (OrderRow)row;
            if (action.Name == AddTripCommand)
            {
                // Only the first refusal listed on the action is shown; if the action lists none,
                // a returned container is not refused.
                return r.Status == ContainerStatus.Returned
                    ? action.Refusals.FirstOrDefault()?.Rule
                    : null;
            }
            // Delete is judged from the held trip and charge counts; the service may still refuse
            // when the delete actually runs.
            return "delete" == action.Name ? OrderService.DeleteRefusal(r.TripCount, r.ChargeCount) : null;
        }
    }
}
