namespace Ixrito.Drayage;

using Ixrito.Drayage.Application;
using Ixrito.Markup;
using TripRules = Ixrito.Drayage.Application.Trips;

/// <summary>
/// The order Record Form. An order is raised from a booking, so the booking, customer and lane are
/// shown from it and frozen, and the chassis is read-only because the container record holds it.
/// The order's charges are rated on the Charges tab, its trips are raised and edited on the Trips
/// tab, and the status a person may choose comes from the container's status and its <c>Prior</c>.
/// </summary>
public sealed class OrderEditorPage : Grid
{
    /// <summary>The Trips tab's act that asks for a driver on the order's current trip.</summary>
    public const string PickDriverAct = "Pick driver";

    /// <summary>What the toolbar says when every trip on the order is completed.</summary>
    public const string NoPendingTrip = "Every trip on this order is completed, so there is no driver to pick.";

    /// <summary>What the Trips tab says when no trip store is composed in this host.</summary>
    public const string NoTripStore = "No trip store is composed in this host, so trips are only read here.";

    private readonly OrderService _service;
    private readonly ChargesTab _charges;
    private readonly PartiesBinding _parties;
    private readonly TripService? _trips;
    private ContainerStatus? _status;
    private ContainerStatus? _prior;
    private bool _moved;
    private TripChoices _choices = new([], [], [], [], []);
    private Dictionary<string, string> _endLabels = new(StringComparer.Ordinal);
    private Dictionary<string, IReadOnlyDictionary<string, string>> _loadedTrips = new(StringComparer.Ordinal);
    private IReadOnlyList<TripRow> _legs = [];
    private Booking? _booking;
    private string _chassis = "";
    private IReadOnlyList<BookingContainer> _lines = [];
    private string _customerName = "";

    public OrderEditorPage(OrderService service, Order? order, string? fromBooking = null, TripService? trips = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _trips = trips;
        Editing = order;
        BookingRef = order?.BookingRef ?? fromBooking ?? "";
        // A new order starts with an Empty container. An edited one has no status until LoadAsync
        // reads its container.
        _status = order is null ? ContainerStatus.EmptyReady : null;

        Form = RecordForm.Build(DrayageContracts.Form("orders.form.json"), order is null);
        Form.Frame.RecordNoun = "order";
        Form.Frame.ShowHeader(order is null ? "New order" : order.Ref, Form.Contract.Subline);
        ShowStatus();
        Form.TransitionRequested += to => Working?.Invoke(MoveAsync(to));
        Text("bookingRef").IsEnabled = false;
        Lane.IsEnabled = false;

        _charges = new ChargesTab(Form.Collection("Charges"));
        _charges.WireRating(
            () => Rating,
            () => (Lane.SelectedId, _booking?.CustomerOrganizationId ?? Editing?.CustomerOrganizationId ?? "", ""),
            task => Working?.Invoke(task),
            () => { Form.Frame.ShowDirty(true); Form.RefreshSave(); },
            () => Ui);

        // A completed trip is never picked for: it is closed on the board, and the record refuses an
        // edit to one in any case. Greying the tab row says so before anyone changes anything.
        Trips.RowRule = row => row.GetValueOrDefault("status") == "Completed"
            ? new RecordFormRowRule("status != 'Pending'", "completed", true)
            : null;
        Trips.Derive = (row, _, column) => TripCell(row, column);
        Trips.DialogToken = key => key == "order" ? Editing?.Ref : null;
        Trips.DialogOpening += FillTripDialog;
        Trips.ActRequested += (act, _) =>
        {
            if (act != PickDriverAct) return;
            var trip = TripRules.Current(_legs.Select(t => t.Trip));
            // Current yields null when no trip is pending, and then the refusal is shown instead
            // of a request.
            if (trip is null) { Refusal = NoPendingTrip; Form.Frame.ShowSaveRule(NoPendingTrip, false); return; }
            Refusal = null;
            PickDriverRequested?.Invoke(trip.Ref);
        };

        _parties = new PartiesBinding(Form.Parties("Parties"), (org, ct) => _service.PartyContactsAsync(org, ct));
        _parties.Working += task => Working?.Invoke(task);
        // Cancel and Back report whether the status moved, because a move is stored at once and
        // not on save.
        Form.Frame.CancelRequested += () => Closed?.Invoke(_moved);
        Form.Frame.BackRequested += () => Closed?.Invoke(_moved);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());
        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    public FrameDispatcher? Ui { get; set; }

    public event System.Action<bool>? Closed;

    public event System.Action<Task>? Working;

    public RecordForm Form { get; }

    /// <summary>The tab the page opens on, named the way the tab row names it.</summary>
    public string? OpenOn { get; init; }

    public event System.Action<string>? PickDriverRequested;

    /// <summary>Null when the page began where a booking does.</summary>
    public Order? Editing { get; }

    /// <summary>The booking the order was raised from.</summary>
    public string BookingRef { get; }

    public IReadOnlyList<string> NotDrawn => DrayageContracts.FormNotDrawn(Form.Contract);

    /// <summary>What the last save answered, shown as a hint; null once the order stored.</summary>
    public string? Refusal { get; private set; }

    public TextBlock Customer => Form.Field<TextBlock>("customerId")!;
    public LookupBox ContainerLine1 => Form.Field<LookupBox>("containerLine1Id")!;
    public LookupBox ContainerLine2 => Form.Field<LookupBox>("containerLine2Id")!;

    /// <summary>The lane the order runs, taken from the booking and frozen.</summary>
    public LookupBox Lane => Form.Field<LookupBox>("lane")!;

    /// <summary>The rule book the Charges tab rates from.</summary>
    public ChargeRating? Rating { get; init; }

    public CollectionTab Charges => _charges.Tab;

    public CollectionTab Trips => Form.Collection("Trips");

    public PartiesTab Parties => _parties.Tab;

    public ContainerStatus? Status => _status;

    /// <summary>Draws what the record holds, its charges and trips, and the choices its pickers offer.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // An empty booking reference skips the lookup, which leaves the customer and lane blank.
        _booking = BookingRef.Length > 0 ? await _service.BookingAsync(BookingRef, ct).ConfigureAwait(false) : null;
        var customer = _booking is null ? null : await _service.CustomerAsync(_booking.CustomerOrganizationId, ct).ConfigureAwait(false);
        var box = Editing is null ? null : await _service.ContainerOfAsync(Editing, ct).ConfigureAwait(false);
        var order = Editing;

        _lines = BookingRef.Length > 0 ? await _service.ContainerLinesAsync(BookingRef, ct).ConfigureAwait(false) : [];
        // The raise refusal applies only to a new order. Without a booking there is nothing to
        // raise from, so the fixed message is used.
        var raiseRefusal = Editing is null
            ? _booking is null ? "An order is raised from a booking. Name the booking it belongs to." : await _service.RaiseRefusalAsync(_booking, ct).ConfigureAwait(false)
            : null;
        var lanes = await _service.LaneChoicesAsync(ct).ConfigureAwait(false);
        var everyone = await _service.OrganizationChoicesAsync(ct).ConfigureAwait(false);
        var own = order is null ? [] : await _service.ChargesAsync(order.Ref, ct).ConfigureAwait(false);
        var payees = await _service.PayeeChoicesAsync(ct).ConfigureAwait(false);
        var legs = order is null ? [] : await _service.TripsAsync(order.Ref, ct).ConfigureAwait(false);
        // The trip pickers' choices are the TripService's in a composed host; here they are empty.
        var choices = _trips is null ? new TripChoices([], [], [], [], []) : await _trips.ChoicesAsync(Editing?.Ref, ct).ConfigureAwait(false);

        // A host with no accounting store still shows its charges — read — and says committing
        // another is refused.
        var codes = (IReadOnlyList<ChargeCodeSummary>)[];
        string? codeRefusal = null;
        // A host without accounting still draws its charges. The code list stays empty and the
        // tab's add is refused with the message below.
        try
        {
            codes = await _service.ChargeCodeChoicesAsync([.. own.Select(c => c.ChargeCodeId)], ct).ConfigureAwait(false);
        }
        catch (AccountingNotComposedException)
        {
            codeRefusal = "Accounting is not composed in this host, so no charge code can be picked.";
        }

        // The awaits above use ConfigureAwait(false), so control is brought back to the UI
        // dispatcher before any control is touched.
        await FrameSwitch.SwitchTo(Ui);
        _customerName = customer?.TradingName ?? customer?.Name ?? "";
        if (order is not null)
        {
            _status = box?.Status;
            _prior = box?.PriorStatus;
            _chassis = box?.Chassis ?? "";
            ShowStatus();
        }
        foreach (var line in (LookupBox[])[ContainerLine1, ContainerLine2])
        {
            line.Rows.Clear();
            line.Rows.AddRange(_lines.Select(l => Row(l.Id,
                ("containerLineId", l.Id), ("containerNumber", l.Number), ("size", l.Size))));
        }
        Lane.Rows.Clear();
        Lane.Rows.AddRange(lanes.Select(l => Row(l.Code, ("id", l.Code), ("name", l.Name))));
        Form.Frame.LoadRecord(Fill);
        _legs = legs;
        _choices = choices;
        _endLabels = EndLabels(choices, legs);
        _loadedTrips = legs.ToDictionary(t => t.Trip.Ref, t => (IReadOnlyDictionary<string, string>)TripValues(t.Trip), StringComparer.Ordinal);
        Trips.Show(_loadedTrips.Values);
        var tripRefusal = _trips is null ? NoTripStore
            : Editing is { } o2 ? await _trips.RaiseRefusalAsync(o2.Ref, ct).ConfigureAwait(false)
            : null;
        // The trip store's refusal was awaited off the dispatcher, so control switches back again
        // before the refusal and the charges are drawn.
        await FrameSwitch.SwitchTo(Ui);
        Trips.AddRefusal = tripRefusal;
        _charges.Show(codes, own, [], payees);
        if (codeRefusal is not null) Charges.AddRefusal = codeRefusal;
        _parties.Ui = Ui;
        var people = new List<(string Id, string Name)>(everyone.Select(o => (o.Id, o.TradingName ?? o.Name)));
        // The same choice list backs the customer, consignee and bill-to pickers.
        var any = (IReadOnlyList<(string Id, string Name)>)[.. people];
        await _parties.ShowAsync(new Dictionary<string, IReadOnlyList<(string Id, string Name)>>(StringComparer.Ordinal)
            { ["customer"] = any, ["consignee"] = any, ["billTo"] = any }, Picks(), ct).ConfigureAwait(false);
        // ShowAsync was awaited with ConfigureAwait(false), so this switch is needed before the
        // tabs and the save rule are changed.
        await FrameSwitch.SwitchTo(Ui);
        if (OpenOn is { } settles)
        {
            // An OpenOn that matches no tab label leaves the frame on its default tab.
            var index = Form.Frame.TabLabels.ToList().IndexOf(settles);
            if (index >= 0) Form.Frame.Tabs.SelectedIndex = index;
        }
        Form.RefreshSave();
        // The raise refusal is shown after RefreshSave so that it stays on the toolbar.
        if (raiseRefusal is not null) { Refusal = raiseRefusal; Form.Frame.ShowSaveRule(raiseRefusal, false); }
    }

    /// <summary>
    /// Stores the order, then its charges and trips, and closes the page once all of them are stored.
    /// The booking's link and the customer are always taken from the booking.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        // The charge lines are checked on the screen first, with the refusal the store would give.
        var lines = _charges.Lines();
        // A local refusal returns before any store call, so nothing is written when the lines are
        // refused here.
        if (ChargeLines.Refusal(lines) is { } locally) { Refusal = locally; Form.Frame.ShowSaveRule(locally, false); return; }
        var read = Read();
        var saved = Editing is null ? await _service.RaiseAsync(read, ct).ConfigureAwait(false) : await _service.SaveAsync(read, ct).ConfigureAwait(false);
        // Charges are written only for an order that already existed when the page opened. Raising
        // a new order stores the order alone, so its charge lines are not written on that save. A
        // charge refusal replaces the stored result, so the page stays open and shows it.
        var refused = saved.Stored && Editing is not null ? await _service.SaveChargesAsync(saved.Order!.Ref, lines, ct).ConfigureAwait(false) : null;
        if (refused is not null) saved = new OrderSaved(null, refused);
        // Once the order stores, its trips are written against the order's reference — and kept in
        // step with the order, so a driver taken off, retyped in the dialog or struck on the order
        // is left that way on disk. A host without a trip store keeps the page for reading: the
        // editors choose nothing, and what was shown is kept.
        var settleTrips = saved.Stored && Editing is not null && _trips is not null;
        var tripRefused = settleTrips ? await SaveTripsAsync(saved.Order!.Ref, ct).ConfigureAwait(false) : null;
        if (tripRefused is not null) saved = new OrderSaved(null, tripRefused);
        await FrameSwitch.SwitchTo(Ui);
        // The refusal may be null, and an empty rule is shown in that case.
        if (!saved.Stored) { Refusal = saved.Refusal; Form.Frame.ShowSaveRule(saved.Refusal ?? "", true); return; }
        Refusal = null;
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    /// <summary>
    /// Brings the order's trips to what the screen shows: the ones struck off the order are
    /// removed, a new one is raised on the order, and an existing one is edited where the
    /// dialog changed a field the store holds. The store's refusal is the whole of the law — this
    /// does not restate it, and stops at the first one it is given.
    /// </summary>
    private async Task<string?> SaveTripsAsync(string orderRef, CancellationToken ct)
    {
        // A copy, since a raised trip's reference is written back to the tab as the pass goes.
        var rows = Trips.Values.ToList();
        var held = rows.Select(v => v.GetValueOrDefault("ref")).OfType<string>().ToHashSet(StringComparer.Ordinal);
        // A loaded trip whose reference no longer appears on any row was struck off the order, so
        // it is removed. Removals all run before any raise or edit. Rows without a reference never
        // enter the held set, so they cannot keep a loaded trip alive.
        foreach (var leg in _legs.Where(l => !held.Contains(l.Trip.Ref)))
        {
            var refusal = await _trips!.RemoveAsync(leg.Trip.Ref, ct).ConfigureAwait(false);
            // The first refusal stops the whole pass. Removals, raises and edits already made
            // before it stay stored, and nothing after it is attempted.
            if (refusal is not null) return refusal;
            // A removed trip is no longer loaded, so a save after a later refusal does not remove it again.
            _legs = [.. _legs.Where(l => l != leg)];
        }
        foreach (var row in rows)
        {
            var reference = row.GetValueOrDefault("ref");
            // A row with no reference, or an empty one, was added on the screen and is raised
            // against the order.
            if (reference is null || reference.Length == 0)
            {
                var raised = await _trips!.RaiseAsync(orderRef, Draft(row), ct).ConfigureAwait(false);
                if (raised.Refusal is not null) return raised.Refusal;
                // The row takes the raised trip's reference and the trip counts as loaded, so a save
                // after a later refusal edits or removes it rather than raising it again.
                _legs = [.. _legs, new TripRow(raised.Trip, "", "")];
                _loadedTrips[raised.Trip.Ref] = row;
                await FrameSwitch.SwitchTo(Ui);
                Trips.Show(Trips.Values.Select((r, i) => i != rows.IndexOf(row) ? r
                    : new Dictionary<string, string>(r, StringComparer.Ordinal) { ["ref"] = raised.Trip.Ref }));
                continue;
            }
            // A reference that was not among the trips loaded for this order is left untouched.
            if (!_loadedTrips.TryGetValue(reference, out var was)) continue;
            // Only the dialog's keys count as an edit. A row that differs only in seq or status is
            // not sent to the store.
            if (DialogKeys.All(k => was.GetValueOrDefault(k) == row.GetValueOrDefault(k))) continue;
            var edited = (await _trips!.EditAsync(reference, Draft(row), ct).ConfigureAwait(false)).Refusal;
            if (edited is not null) return edited;
        }
        return null;
    }

    /// <summary>The dialog's text as a trip draft. A missing or unreadable window is read as no window.</summary>
    private static TripDraft Draft(IReadOnlyDictionary<string, string> row) =>
        new(TypeOf(row.GetValueOrDefault("type")),
            TripService.EndOf(row.GetValueOrDefault("from")),
            TripService.EndOf(row.GetValueOrDefault("to")),
            DateOnly.TryParseExact(row.GetValueOrDefault("window.date"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)
                ? day : null,
            Time(row.GetValueOrDefault("window.start")), Time(row.GetValueOrDefault("window.end")),
            row.GetValueOrDefault("driverId"));

    /// <summary>
    /// The text is trimmed, and then two-digit hours are required, so "9:05" reads as no time.
    /// </summary>
    private static TimeOnly? Time(string? text) =>
        TimeOnly.TryParseExact(text?.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var when) ? when : null;

    /// <summary>
    /// The cast to a nullable type makes an unknown label give null, not the first TripType.
    /// </summary>
    private static TripType? TypeOf(string? label) =>
        Enum.GetValues<TripType>().Cast<TripType?>().FirstOrDefault(t => TripRules.Label(t!.Value) == label);

    /// <summary>A stored trip as the cells of the Trips tab, read the way <see cref="TripCell"/> reads a row.</summary>
    private static IReadOnlyDictionary<string, string> TripValues(Trip t) => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["seq"] = t.Seq.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["type"] = TripRules.Label(t.Type),
        ["from"] = TripService.EndText(t.From),
        ["to"] = TripService.EndText(t.To),
        ["window.date"] = t.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        ["window.start"] = t.Start?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        ["window.end"] = t.End?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        ["driverId"] = t.DriverId,
        ["status"] = t.Status.ToString(),
        ["ref"] = t.Ref,
    };

    /// <summary>Every end's name, keyed by the words the end is entered as.</summary>
    private static Dictionary<string, string> EndLabels(TripChoices c, IReadOnlyList<TripRow> legs)
    {
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        void Add(TripEndKind kind, IEnumerable<TripChoice> rows)
        {
            foreach (var x in rows) labels[TripService.EndText(new TripEnd(kind, x.Id))] = x.Name;
        }
        Add(TripEndKind.Terminal, c.Terminals);
        Add(TripEndKind.Port, c.Ports);
        Add(TripEndKind.Site, c.Sites);
        Add(TripEndKind.Yard, c.Yards);
        // A site or yard the store no longer holds still shows what it was called when the trip
        // was raised, rather than a blank cell a person cannot reconcile with the record.
        foreach (var leg in legs)
        {
            // TryAdd keeps a name the store still offers and falls back to the leg's own name only
            // for an end missing from the choices.
            labels.TryAdd(TripService.EndText(leg.Trip.From), leg.From);
            labels.TryAdd(TripService.EndText(leg.Trip.To), leg.To);
        }
        return labels;
    }

    /// <summary>One trip row as the Trips tab's cells.</summary>
    private string? TripCell(IReadOnlyDictionary<string, string> row, RecordFormCollectionColumn column)
    {
        // An end is shown by its name when one is known, by its raw text otherwise, and as a dash
        // when it is empty.
        string End(string key) => row.GetValueOrDefault(key) is { Length: > 0 } e ? _endLabels.GetValueOrDefault(e, e) : "—";
        return column.Key switch
        {
            "route" => End("from") + " → " + End("to"),
            "window" => row.GetValueOrDefault("window.start") is { } a && Time(a) is { } start && Time(row.GetValueOrDefault("window.end")) is { } end
                ? start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "–" + end.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : "—",
            "driverId" => row.GetValueOrDefault("driverId") is { Length: > 0 } d
                ? _choices.Drivers.FirstOrDefault(x => x.Id == d)?.Name ?? _legs.FirstOrDefault(l => l.Trip.DriverId == d)?.Driver ?? d
                : column.WhenEmpty ?? "—",
            "status" => row.GetValueOrDefault("status") is { Length: > 0 } s ? s : "Pending",
            _ => null,
        };
    }

    /// <summary>
    /// Fills the trip dialog's pickers from the captured choices, and picks the next leg number for a
    /// trip raised on the screen — one more than any leg already shown.
    /// </summary>
    private void FillTripDialog(RecordForm child, int index)
    {
        if (child.Field<LookupBox>("type") is { } type)
        {
            type.Rows.Clear();
            type.Rows.AddRange(Enum.GetValues<TripType>().Select(t =>
                Row(TripRules.Label(t), ("name", TripRules.Label(t)))));
        }
        foreach (var key in new[] { "from", "to" })
        {
            if (child.Field<EndpointPicker>(key) is not { } end) continue;
            end.SetRows("terminal", _choices.Terminals.Select(c => Row(c.Id, ("name", c.Name))));
            end.SetRows("port", _choices.Ports.Select(c => Row(c.Id, ("name", c.Name))));
            end.SetRows("site", _choices.Sites.Select(c => Row(c.Id, ("name", c.Name))));
            end.SetRows("yard", _choices.Yards.Select(c => Row(c.Id, ("name", c.Name))));
        }
        if (child.Field<LookupBox>("driverId") is { } driver)
        {
            driver.Rows.Clear();
            driver.Rows.AddRange(_choices.Drivers.Select(c => Row(c.Id, ("organizationId", c.Id), ("name", c.Name))));
        }
        // A negative index means the dialog is raising a new trip rather than editing a shown row.
        if (index < 0)
        {
            // The next leg number is one more than the highest seq on the tab. An unreadable seq
            // counts as 0, and an empty tab gives 1. For example, rows with seq "1" and "3" give
            // 4.
            var next = Trips.Values
                .Select(v => int.TryParse(v.GetValueOrDefault("seq"), out var n) ? n : 0)
                .DefaultIfEmpty(0).Max() + 1;
            child.SetValue("seq", next.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The dialog's keys a trip's values are keyed by, and the ones that count as an edit.</summary>
    private static readonly string[] DialogKeys =
        ["type", "from", "to", "window.date", "window.start", "window.end", "driverId"];

    /// <summary>
    /// Moves the order's container to the status the badge asked for, or shows why the store refused.
    /// </summary>
    public async Task MoveAsync(string to, CancellationToken ct = default)
    {
        // A new order has no container to move, and a label that matches no status is ignored
        // without a refusal.
        if (Editing is null || !TryParse(to, out var status)) return;
        var moved = await _service.TransitionAsync(Editing.Ref, status, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        if (moved.Refusal is { } no) { Refusal = no; Form.Frame.ShowSaveRule(no, false); return; }
        _status = moved.Container!.Status;
        _prior = moved.Container.PriorStatus;
        // Marking the page as moved lets Closed report the change even when the person then
        // cancels.
        _moved = true;
        Refusal = null;
        ShowStatus();
    }

    /// <summary>Lets the frame fit its columns to the page's width.</summary>
    public override void Layout()
    {
        // The width is applied before the base layout so the columns are fitted when the children
        // are placed.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    private void ShowStatus()
    {
        Form.ShowStatus(_status is { } s ? Order.Label(s) : "No container record", Tone);
        // Transitions are offered only for an existing order whose container status is known. A
        // new order or a missing container record keeps just the label.
        if (Editing is null || Form.StatusBadge is not { } badge || _status is not { } status) return;
        badge.Transitions.Clear();
        // Options keep the enum's order, filtered to the moves a person may make from the current
        // status and its prior.
        badge.Transitions.AddRange(Enum.GetValues<ContainerStatus>()
            .Where(s => Lifecycle.PersonMoves(status, _prior).Contains(s))
            .Select(s => new StatusOption { Key = Order.Label(s), Label = Order.Label(s), Tone = Tone(Order.Label(s)) }));
    }

    private static bool TryParse(string label, out ContainerStatus status)
    {
        foreach (var s in Enum.GetValues<ContainerStatus>())
            if (Order.Label(s) == label) { status = s; return true; }
        status = default;
        return false;
    }

    private static StatusTone Tone(string label) => label switch
    {
        "Held" or "Past return-by" => StatusTone.Negative,
        "Returned" => StatusTone.Positive,
        "On vessel" => StatusTone.Info,
        _ => StatusTone.Neutral,
    };

    /// <summary>What every party field shows on entry: the role's organization and contact.</summary>
    private Dictionary<string, (string?, string?)> Picks()
    {
        var picks = new Dictionary<string, (string? Organization, string? Contact)>(StringComparer.Ordinal);
        foreach (var p in Editing?.PartyList ?? [])
            picks[p.Role] = (p.OrganizationId, p.ContactId.Length > 0 ? p.ContactId : null);
        var customer = _booking?.CustomerOrganizationId ?? Editing?.CustomerOrganizationId ?? "";
        // The customer is always the booking's (or the stored order's), whatever the party list
        // held. Only the contact chosen for that role is kept.
        picks["customer"] = (customer.Length > 0 ? customer : null, picks.GetValueOrDefault("customer").Contact);
        // A bill-to the booking names stands on the order too — the bill goes where it was asked.
        if (!picks.ContainsKey("billTo") && BookingBillTo() is { } bill)
            picks["billTo"] = (bill.OrganizationId, bill.ContactId.Length > 0 ? bill.ContactId : null);
        return picks;
    }

    private RecordParty? BookingBillTo() => _booking?.PartyList.FirstOrDefault(p => p.Role == "billTo");

    private void Fill()
    {
        ReadOnly("wo").Text = Editing?.Ref ?? "O-000001 — numbered on save";
        Text("bookingRef").Text = BookingRef;
        Customer.Text = _customerName.Length > 0 ? _customerName : "—";
        Lane.SelectedId = _booking?.LaneCode;
        ContainerLine1.SelectedId = Editing?.ContainerLineId is { Length: > 0 } a ? a : null;
        ContainerLine2.SelectedId = Editing?.SecondContainerLineId is { Length: > 0 } b ? b : null;
        ReadOnly("chassisUnitId").Text = _chassis.Length > 0 ? _chassis : "—";
    }

    private Order Read()
    {
        var bill = BookingBillTo();
        // A bill-to that only repeats the booking's is left out, so it follows the booking rather
        // than being frozen on the order beside it.
        var others = _parties.Parties().Where(p => p.Role != "billTo" || bill is null
            ? true : p.OrganizationId != bill.OrganizationId || p.ContactId != bill.ContactId).ToList();
        return new Order(
            Editing?.Ref ?? "", BookingRef, _booking?.CustomerOrganizationId ?? "",
            _booking?.LaneCode, ContainerLine1.SelectedId ?? "", ContainerLine2.SelectedId ?? "",
            Editing?.ChangedAt, others);
    }

    /// <summary>An id-only row with its own columns' values filled in.</summary>
    private static Dictionary<string, string?> Row(string id, params (string, string?)[] fields)
    {
        var row = new Dictionary<string, string?>(StringComparer.Ordinal) { ["_id"] = id };
        foreach (var (k, v) in fields) row[k] = v;
        return row;
    }

    private TextBlock ReadOnly(string key) => Form.Field<TextBlock>(key)
        ?? throw new InvalidOperationException($"orders.form.json has no read-only field '{key}'.");

    private TextBox Text(string key) => Form.Field<TextBox>(key)
        ?? throw new InvalidOperationException($"orders.form.json has no text field '{key}'.");
}
