
namespace Ixrito.Drayage.Application;

/// <summary>
/// Work orders raised from bookings: raising and editing them, moving their
/// container, their charge lines, their trips and the lists the pages read.
/// </summary>
public sealed class OrderService
{
    private readonly IOrderStore _orders;
    private readonly IBookingStore _bookings;
    private readonly IBookingContainerStore _bookingContainers;
    private readonly IChargeStore _charges;
    private readonly IOrganizationDirectory _organizations;
    private readonly ILaneStore? _lanes;
    private readonly System.TimeProvider _clock;
    private readonly IChargeCodeDirectory? _chargeCodes;
    private readonly IContactDirectory? _partyContacts;
    private readonly ITripStore? _trips;
    private readonly ITerminalStore? _terminals;
    private readonly IPlaceStore? _places;
    private readonly IContainerStore? _containers;
    private readonly IDriverStore? _drivers;
    private readonly IYardStore? _yards;
    private readonly ILineTerminalStore? _lineLinks;

    public OrderService(IOrderStore orders,
        IBookingStore bookings,
        IBookingContainerStore bookingContainers,
        IChargeStore charges,
        IOrganizationDirectory organizations,
        ILaneStore? lanes = null,
        System.TimeProvider? clock = null,
        IChargeCodeDirectory? chargeCodes = null,
        IContactDirectory? partyContacts = null,
        ITripStore? trips = null,
        ITerminalStore? terminals = null,
        IPlaceStore? places = null,
        IContainerStore? containers = null,
        IDriverStore? drivers = null,
        IYardStore? yards = null,
        ILineTerminalStore? lineLinks = null)
    {
        _orders = orders;
        _bookings = bookings;
        _bookingContainers = bookingContainers;
        _charges = charges;
        _organizations = organizations;
        _lanes = lanes;
        // Without a clock, the system clock is used for today's date and every ChangedAt.
        _clock = clock ?? System.TimeProvider.System;
        _chargeCodes = chargeCodes;
        _partyContacts = partyContacts;
        _trips = trips;
        _terminals = terminals;
        _places = places;
        _containers = containers;
        _drivers = drivers;
        _yards = yards;
        _lineLinks = lineLinks;
    }

    public const string NoBooking = "An order is raised from a booking. Name the booking it belongs to.";
    public const string BookingCancelled = "Cancelled by the line. Work orders cannot be raised from it.";
    public const string NumberTaken = "That order number is another order's.";
    public const string HasTripsOrCharges = "An order cannot be removed once it has trips or charges.";

    /// <summary>True while an order's containers are free text rather than container records.</summary>
    public const bool ContainersAreFreeText = true;

    /// <summary>Why a container move is refused when the order's container has no container record.</summary>
    public const string NoContainerRecord = "This order's container is not a container record yet, so it has no status to move. Enter it on Containers first.";

    /// <summary>Why a line is refused that is not one of the booking's numbered lines.</summary>
    public const string LineNotOnBooking = "Pick the container from this booking's numbered lines.";

    /// <summary>
    /// "3 container numbers are still to be advised." One line, said the one way.
    /// </summary>
    public static string NumbersMissing(int missing)
        => $"{missing} container numbers are still to be advised. Work orders need a number to gate out.";

    /// <summary>The order with the booking's reference, customer and lane.</summary>
    public static Order CarriedFromTheBooking(Order order, Booking booking)
        => order with
        {
            BookingRef = booking.Ref,
            CustomerOrganizationId = booking.CustomerOrganizationId,
            LaneCode = booking.LaneCode,
        };

    /// <summary>True until the order's container is returned.</summary>
    public static bool IsOpen(ContainerStatus? status) => status is not ContainerStatus.Returned;

    /// <summary>Why a line already on another order is refused.</summary>
    public static string LineOnOrder(string number, string orderRef)
        => (number.Length > 0 ? number : "That line") + " is on " + orderRef + ". A container line is on one open order at a time.";

    /// <summary>
    /// The booking container lines by id and the container register by number,
    /// each container's return read as of today.
    /// </summary>
    public async Task<OrderReads> ReadsAsync(CancellationToken ct = default)
    {
        var links = _lineLinks is null ? Array.Empty<LineTerminal>() : await _lineLinks.ListAsync(ct).ConfigureAwait(false);
        // The local date, not the instant.
        var today = System.DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
        var book = await _bookingContainers.ListAsync(ct).ConfigureAwait(false);
        // ToDictionary throws when two booking lines share an id; the container map below throws
        // the same way on a repeated number.
        var lines = book.ToDictionary(l => l.Id, StringComparer.Ordinal);
        var boxes = _containers is null
            ? new Dictionary<string, Container>(StringComparer.Ordinal)
            : (await _containers.ListAsync(ct).ConfigureAwait(false))
                .ToDictionary(c => c.Num, c => ReturnDates.AsOf(c, links, today), StringComparer.Ordinal);
        return new OrderReads(lines, boxes);
    }

    /// <summary>
    /// The container register row behind an order, or <see langword="null"/>.
    /// </summary>
    public async Task<Container?> ContainerOfAsync(Order order, CancellationToken ct = default)
        => (await ReadsAsync(ct).ConfigureAwait(false)).ContainerOf(order);

    /// <summary>Another order that already holds one of these lines, with the line.</summary>
    private async Task<(Order Order, string Line)?> HolderAsync(
        IReadOnlyList<string> lineIds, string? except, OrderReads reads, CancellationToken ct)
    {
        foreach (var o in await _orders.ListAsync(ct).ConfigureAwait(false))
        {
            // The order being saved is skipped, so its own lines do not count as held by another
            // order.
            if (o.Ref == except) { continue; }
            // An order whose container is returned no longer holds its lines.
            if (!IsOpen(reads.StatusOf(o))) { continue; }
            var theirs = o.LineIds;
            foreach (var line in lineIds)
            {
                // Lines are compared ordinally, so ids that differ only in case are different
                // lines. The first match wins: the first holder in store order, on the first of
                // the given lines it holds.
                if (theirs.Contains(line, StringComparer.Ordinal)) { return (o, line); }
            }
        }
        return null;
    }

    /// <summary>Refuses a line that belongs to another order. Null otherwise.</summary>
    private async Task<string?> LinesRefusalAsync(Order order, string? except, CancellationToken ct)
    {
        var reads = await ReadsAsync(ct).ConfigureAwait(false);
        // Each line must exist, belong to this order's booking and be numbered. One failing id
        // refuses the whole set before any other order is checked.
        if (order.LineIds.Any(id => !reads.Lines.TryGetValue(id, out var l)
                                    || l.BookingRef != order.BookingRef || !l.Numbered))
        { return LineNotOnBooking; }
        var held = await HolderAsync(order.LineIds, except, reads, ct).ConfigureAwait(false);
        // The index lookup always finds the line, because the check above proved every id is in
        // Lines.
        return held is { } h ? LineOnOrder(reads.Lines[h.Line].Number, h.Order.Ref) : null;
    }

    /// <summary>Whether a booking will raise an order. Null when it will; else why not.</summary>
    public async Task<string?> RaiseRefusalAsync(Booking booking, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(booking);
        if (booking.Status == BookingStatus.Cancelled) { return BookingCancelled; }
        var missing = (await _bookingContainers.ListAsync(ct).ConfigureAwait(false))
            .Count(c => c.BookingRef == booking.Ref && !c.Numbered);
        // Only this booking's unnumbered lines count. For example, 2 unnumbered lines give "2
        // container numbers are still to be advised."
        return missing > 0 ? NumbersMissing(missing) : null;
    }

    /// <summary>Raise an order from its booking: the customer and lane are carried from the booking, the container lines from the draft.</summary>
    public async Task<OrderSaved> RaiseAsync(Order draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // A blank or whitespace reference is refused with the same words as a booking that is not
        // found.
        if (string.IsNullOrWhiteSpace(draft.BookingRef)) { return new(null, NoBooking); }
        var booking = await _bookings.GetAsync(draft.BookingRef.Trim(), ct).ConfigureAwait(false);
        if (booking is null) { return new(null, NoBooking); }

        // A cancelled booking, or one with lines still unnumbered, is refused before the lines or
        // the reference are looked at.
        if (await RaiseRefusalAsync(booking, ct).ConfigureAwait(false) is { } refused) { return new(null, refused); }

        var order = draft with
        {
            BookingRef = booking.Ref,
            ContainerLineId = draft.ContainerLineId.Trim(),
            SecondContainerLineId = draft.SecondContainerLineId.Trim(),
        };
        if (await LinesRefusalAsync(order, null, ct).ConfigureAwait(false) is { } lines) { return new(null, lines); }

        var reference = draft.Ref.Trim();
        // A blank reference takes the store's next one. A given reference is kept, trimmed.
        if (reference.Length == 0) { reference = await _orders.NextReferenceAsync(ct).ConfigureAwait(false); }

        var raised = CarriedFromTheBooking(draft, booking) with
        {
            Ref = reference,
            ContainerLineId = draft.ContainerLineId.Trim(),
            SecondContainerLineId = draft.SecondContainerLineId.Trim(),
            ChangedAt = _clock.GetUtcNow(),
        };
        try
        {
            await _orders.SaveAsync(raised, create: true, ct).ConfigureAwait(false);
        }
        catch (OrderRefTakenException)
        {
            // The number is another order's: said in the service's words, not the store's.
            return new(null, NumberTaken);
        }

        // The booking's pending per-container charges for these lines move to the order.
        await MoveContainerChargesAsync(raised, ct).ConfigureAwait(false);
        // Charges move only after the save succeeds, so a taken number leaves the booking's
        // charges on the booking.
        return new(raised, null);
    }

    /// <summary>
    /// Moves the booking's pending per-container charges on the order's lines onto
    /// the order, numbered after the order's own lines and marked as moved from the booking.
    /// </summary>
    private async Task MoveContainerChargesAsync(Order order, CancellationToken ct)
    {
        var mine = order.LineIds.ToHashSet(StringComparer.Ordinal);
        // An order with no lines can take no per-container charge, so the booking's charges are
        // not read at all.
        if (mine.Count == 0) { return; }
        var booking = await _charges.ForOwnerAsync(ChargeOwnerKind.Booking, order.BookingRef, ct).ConfigureAwait(false);
        var carried = booking
            .Where(c => c.State == ChargeState.Pending && c.Scope == ChargeScope.PerContainer && mine.Contains(c.ContainerLineId))
            .OrderBy(c => c.Line)
            .ToList();
        if (carried.Count == 0) { return; }

        var held = await _charges.ForOwnerAsync(ChargeOwnerKind.Order, order.Ref, ct).ConfigureAwait(false);
        // Moved charges are numbered after the order's highest line. With lines 1, 2 and 5 already
        // held, the first moved charge becomes 6 and the next 7. With none held, DefaultIfEmpty
        // gives 0, so numbering starts at 1.
        var next = held.Select(c => c.Line).DefaultIfEmpty(0).Max();
        foreach (var charge in carried)
        {
            await _charges.SaveAsync(charge with
            {
                OwnerKind = ChargeOwnerKind.Order,
                OwnerRef = order.Ref,
                Line = ++next,
                MovedFrom = order.BookingRef,
            }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves the order's container to a new status on a person's word, or says why not.
    /// </summary>
    public async Task<ContainerSaved> TransitionAsync(string reference, ContainerStatus to, CancellationToken ct = default)
    {
        var order = await _orders.GetAsync(reference, ct).ConfigureAwait(false);
        if (order is null) { return new(null, $"No order {reference}."); }

        // Without a container store there is no record to move. The answer is the same as for an
        // order whose container has no record.
        Container? box = _containers is null ? null : await ContainerOfAsync(order, ct).ConfigureAwait(false);
        if (box is null) { return new(null, NoContainerRecord); }

        // The refusal is checked first, so Apply only ever sees a move a person may make.
        if (Lifecycle.PersonRefusal("An order", box.Status, box.PriorStatus, to) is { } refused) { return new(null, refused); }
        var (status, priorStatus) = Lifecycle.Apply(box.Status, to);

        var moved = box with
        {
            Status = status,
            PriorStatus = priorStatus,
            ChangedAt = _clock.GetUtcNow(),
        };
        // _containers cannot be null here, because a null store leaves box null and returns above.
        await _containers!.SaveAsync(moved, create: false, ct).ConfigureAwait(false);
        return new(moved, null);
    }

    /// <summary>Save an edited order: its container lines and parties, with the booking's customer and lane carried again.</summary>
    public async Task<OrderSaved> SaveAsync(Order edited, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(edited);
        var stored = await _orders.GetAsync(edited.Ref, ct).ConfigureAwait(false);
        if (stored is null) { return new(null, $"No order {edited.Ref}."); }
        var booking = await _bookings.GetAsync(stored.BookingRef, ct).ConfigureAwait(false);
        if (booking is null) { return new(null, NoBooking); }

        // The order is built from the stored copy, so an edit changes only the lines and parties.
        // The reference and booking stay as stored, and the customer and lane come from the
        // booking again.
        var order = CarriedFromTheBooking(stored, booking) with
        {
            ContainerLineId = edited.ContainerLineId.Trim(),
            SecondContainerLineId = edited.SecondContainerLineId.Trim(),
            Parties = edited.Parties,
            ChangedAt = _clock.GetUtcNow(),
        };
        // The order's own reference is excluded, so keeping its current lines is not refused as
        // held by another order.
        if (await LinesRefusalAsync(order, stored.Ref, ct).ConfigureAwait(false) is { } lines) { return new(null, lines); }

        await _orders.SaveAsync(order, create: false, ct).ConfigureAwait(false);
        return new(order, null);
    }

    /// <summary>The drivers' organizations a charge can be paid to, by name.</summary>
    public async Task<IReadOnlyList<(string Id, string Name)>> PayeeChoicesAsync(CancellationToken ct = default)
    {
        // Without a driver store there are no payees to offer.
        if (_drivers is null) return [];
        var ids = (await _drivers.ListAsync(ct).ConfigureAwait(false)).Select(d => d.OrganizationId).ToList();
        var payees = await _organizations.ByIdsAsync(ids, ct).ConfigureAwait(false);
        // Payees are sorted by name in the current culture, ignoring case.
        return [.. payees.OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).Select(o => (o.Id, o.Name))];
    }

    public Task<Booking?> BookingAsync(string bookingRef, CancellationToken ct = default)
        => _bookings.GetAsync(bookingRef, ct);

    /// <summary>A booking's numbered container lines, in order.</summary>
    public async Task<IReadOnlyList<BookingContainer>> ContainerLinesAsync(string bookingRef, CancellationToken ct = default)
        => [.. (await _bookingContainers.ListAsync(ct).ConfigureAwait(false))
            .Where(l => l.BookingRef == bookingRef && l.Numbered)
            .OrderBy(l => l.Seq)];

    public async Task<OrganizationSummary?> CustomerAsync(string organizationId, CancellationToken ct = default)
        => organizationId.Length == 0 ? null : await _organizations.ByIdAsync(organizationId, ct).ConfigureAwait(false);

    public async Task<IReadOnlyList<Lane>> LaneChoicesAsync(CancellationToken ct = default)
        => _lanes is null ? Array.Empty<Lane>() : await _lanes.ListAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// The order's charge lines, in line order.
    /// </summary>
    public async Task<IReadOnlyList<Charge>> ChargesAsync(string reference,
        CancellationToken ct = default)
    {
        List<Charge> charges = [];
        // Lines come back sorted by line number, whatever order the store gives them in.
        charges.AddRange((await _charges.ForOwnerAsync(ChargeOwnerKind.Order, reference, ct)
            .ConfigureAwait(false)).OrderBy(c => c.Line));
        return charges;
    }

    /// <summary>Save an order's charge lines.</summary>
    public async Task<string?> SaveChargesAsync(string reference,
        IReadOnlyList<ChargeLineInput> lines, CancellationToken ct = default)
    {
        var order = await _orders.GetAsync(reference, ct).ConfigureAwait(false);
        if (order is null) return $"No order {reference}.";
        // The order must exist before its charge lines are saved. A missing order is refused with
        // its reference.
        return await ChargeLines.SaveAsync(_charges, ChargeOwnerKind.Order, reference, lines, ct, null).ConfigureAwait(false);
    }

    /// <summary>The live charge codes, with the codes already used.</summary>
    public async Task<IReadOnlyList<ChargeCodeSummary>> ChargeCodeChoicesAsync(
        IReadOnlyCollection<string> used, CancellationToken ct = default)
    {
        if (_chargeCodes is null) return [];
        var live = await _chargeCodes.LiveAsync(ct).ConfigureAwait(false);
        var mentioned = await _chargeCodes.ByIdsAsync(used, ct).ConfigureAwait(false);
        // Codes already in use are merged with the live ones, so a code no longer live still shows
        // on the lines that use it.
        return ChargeCodeMerge.Of(live, mentioned);
    }

    /// <summary>
    /// The customer's contacts that are not archived, each with the role it holds
    /// for that customer.
    /// </summary>
    public async Task<IReadOnlyList<PartyContact>> PartyContactsAsync(string organizationId,
        CancellationToken ct = default)
    {
        // A missing contact directory or a blank customer gives an empty list, with no lookup.
        if (_partyContacts is null || string.IsNullOrWhiteSpace(organizationId)) return [];
        return (await _partyContacts.ForOrganizationAsync(organizationId, ct).ConfigureAwait(false))
            .Where(p => !p.Contact.IsArchived)
            .Select(p => new PartyContact(p.Contact.Id, p.Contact.Name,
                p.ActsFor.FirstOrDefault(a => a.OrganizationId == organizationId)?.Role ?? "",
                p.Contact.Phone, p.Contact.Email))
            .ToList();
    }

    /// <summary>The orgs a customer or carrier can be chosen from.</summary>
    public Task<IReadOnlyList<OrganizationSummary>> OrganizationChoicesAsync(
        CancellationToken ct = default) => _organizations.AllAsync(ct);

    /// <summary>Every order with its customer, lane, charges, trips and container.
    /// The work-order page's board.</summary>
    public async Task<IReadOnlyList<OrderRow>> ListAsync(CancellationToken ct = default)
    {
        var all = await _orders.ListAsync(ct).ConfigureAwait(false);
        // The order's card names the customer and the lane.
        var ids = all.Select(o => o.CustomerOrganizationId)
            .Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        var customers = (await _organizations.ByIdsAsync(ids, ct).ConfigureAwait(false))
            .ToDictionary(o => o.Id, StringComparer.Ordinal);
        // Without a lane store the map is empty, so every order's lane shows as null.
        var byCode = _lanes is null ? new Dictionary<string, Lane>(StringComparer.Ordinal)
            : (await _lanes.ListAsync(ct).ConfigureAwait(false)).ToDictionary(l => l.Code, StringComparer.Ordinal);
        var owned = await _charges.ListAsync(ChargeOwnerKind.Order, ct).ConfigureAwait(false);
        var legs = _trips is null ? [] : await _trips.ListAsync(ct).ConfigureAwait(false);
        // Place names are read only when there are trips; with none, every label is a dash that is
        // never shown.
        var label = legs.Count == 0 ? _ => "—" : await LabelsAsync(ct).ConfigureAwait(false);
        // Driver names are looked up once for all trips and then read per trip.
        var driver = await DriverNamesAsync(legs, ct).ConfigureAwait(false);
        var reads = await ReadsAsync(ct).ConfigureAwait(false);
        List<OrderRow> day = [];
        day.AddRange(all.Select(o =>
        {
            // Each order filters the full charge and trip lists, so the work grows with orders
            // times charges and trips.
            var mine = owned.Where(c => c.OwnerRef == o.Ref).ToList();
            var pending = mine.Where(c => c.State == ChargeState.Pending).ToList();
            var trips = legs.Where(t => t.OrderRef == o.Ref).ToList();
            return new OrderRow(o,
                customers.GetValueOrDefault(o.CustomerOrganizationId),
                o.LaneCode is { } code ? byCode.GetValueOrDefault(code) : null,
                mine.Count, pending.Count, trips.Count,
                Charge.Net(mine), Charge.Net(pending),
                Trips.Current(trips),
                trips.OrderBy(t => t.Seq)
                    .Select(t => new TripRow(t, label(t.From), label(t.To), driver(t))).ToList(),
                reads.StatusOf(o), reads.NumbersOf(o));
        }));
        return day;
    }

    /// <summary>One order's trips, in order. The order's page reads exactly this.</summary>
    public async Task<IReadOnlyList<TripRow>> TripsAsync(string orderRef,
        CancellationToken ct = default)
    {
        if (_trips is null) return [];
        var legs = await _trips.ForOrderAsync(orderRef, ct).ConfigureAwait(false);
        var label = await LabelsAsync(ct).ConfigureAwait(false);
        var driver = await DriverNamesAsync(legs, ct).ConfigureAwait(false);
        List<TripRow> day = [];
        day.AddRange(legs.OrderBy(t => t.Seq)
            .Select(t => new TripRow(t, label(t.From), label(t.To), driver(t))));
        return day;
    }

    /// <summary>Each trip's driver by organization name, else by its id.</summary>
    async Task<Func<Trip, string?>> DriverNamesAsync(IReadOnlyList<Trip> legs, CancellationToken ct)
    {
        var ids = legs.Select(t => t.DriverId).OfType<string>().Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal).ToList();
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        try
        {
            if (ids.Count > 0)
                foreach (var o in await _organizations.ByIdsAsync(ids, ct).ConfigureAwait(false))
                    names[o.Id] = o.Name;
        }
        catch (AccountingNotComposedException) { }
        // A null or empty driver id gives null. An id with no organization name shows the id
        // itself.
        return t => t.DriverId is { Length: > 0 } id ? names.GetValueOrDefault(id, id) : null;
    }

    /// <summary>
    /// The drayman's work list: how many open orders still have a leg to run, and
    /// those whose next leg is waiting on someone to give it a truck. The two are
    /// different tasks for a different desk, so they are counted apart.
    /// </summary>
    public async Task<(int OnBoard, IReadOnlyList<(Order, TripRow, ContainerStatus?, IReadOnlyList<string>)> WithoutDriver)?> BoardAsync(
        CancellationToken ct = default)
    {
        // Without a trip store there is no board; null tells the page apart from an empty board.
        if (_trips is null) return null;
        var reads = await ReadsAsync(ct).ConfigureAwait(false);
        var open = (await _orders.ListAsync(ct).ConfigureAwait(false))
            .Where(o => IsOpen(reads.StatusOf(o)))
            .OrderBy(o => o.Ref, StringComparer.Ordinal)
            .ToList();
        var legs = await _trips.ListAsync(ct).ConfigureAwait(false);
        var label = await LabelsAsync(ct).ConfigureAwait(false);
        var running = open
            .Select(o => (Order: o, Trip: Trips.Current(legs.Where(t => t.OrderRef == o.Ref))))
            .Where(x => x.Trip is not null)
            .ToList();
        // Waiting is taken from running, so it never counts more orders than the running count.
        var waiting = running
            .Where(x => x.Trip is { NeedsDriver: true })
            .Select(x => (x.Order, new TripRow(x.Trip!, label(x.Trip!.From), label(x.Trip!.To), null),
                reads.StatusOf(x.Order), reads.NumbersOf(x.Order)))
            .ToList();
        // The count and the list are for different desks and are kept apart, not merged.
        return (running.Count, waiting);
    }

    /// <summary>A trip end's name: the terminal's, yard's or port's, else its id, else a dash.</summary>
    internal async Task<Func<TripEnd, string>> LabelsAsync(CancellationToken ct)
    {
        var yardNames = (_yards is null ? Array.Empty<Yard>() : await _yards.ListAsync(ct).ConfigureAwait(false))
            .ToDictionary(y => y.Id, y => y.Name, StringComparer.Ordinal);
        var terminalNames = (_terminals is null ? Array.Empty<Terminal>() : await _terminals.ListAsync(ct).ConfigureAwait(false))
            .ToDictionary(t => t.Id, t => t.Name, StringComparer.Ordinal);
        var placeNames = (_places is null ? Array.Empty<Place>() : await _places.ListAsync(ct).ConfigureAwait(false))
            .ToDictionary(p => p.Locode, p => p.Name, StringComparer.Ordinal);
        return end =>
        {
            // Terminals and yards are looked up by id, and ports by their locode.
            var name = end.Kind switch
            {
                TripEndKind.Terminal => terminalNames.GetValueOrDefault(end.Id),
                TripEndKind.Yard => yardNames.GetValueOrDefault(end.Id),
                TripEndKind.Port => placeNames.GetValueOrDefault(end.Id),
                _ => null,
            };
            // An unknown end kind or a missing name falls back to the id. An empty id shows a
            // dash.
            return name ?? (end.Id.Length > 0 ? end.Id : "—");
        };
    }

    /// <summary>A booking's orders, each with its current trip, container status and numbers.</summary>
    public async Task<IReadOnlyList<(Order Order, Trip? HoldingTrip, ContainerStatus? Container, IReadOnlyList<string> ContainerNumbers)>> ForBookingWithTripsAsync(
        string bookingRef, CancellationToken ct = default)
    {
        var raised = await ForBookingAsync(bookingRef, ct).ConfigureAwait(false);
        var legs = _trips is null ? Array.Empty<Trip>() : await _trips.ListAsync(ct).ConfigureAwait(false);
        var reads = await ReadsAsync(ct).ConfigureAwait(false);
        List<(Order, Trip?, ContainerStatus?, IReadOnlyList<string>)> rows = [];
        rows.AddRange(raised.Select(o => ((Order, Trip?, ContainerStatus?, IReadOnlyList<string>))(o,
            Trips.Current(legs.Where(t => t.OrderRef == o.Ref)), reads.StatusOf(o), reads.NumbersOf(o))));
        return rows;
    }

    /// <summary>A booking's orders, by reference.</summary>
    public async Task<IReadOnlyList<Order>> ForBookingAsync(string bookingRef, CancellationToken ct = default)
        => [.. (await _orders.ListAsync(ct).ConfigureAwait(false))
            .Where(o => o.BookingRef == bookingRef)
            .OrderBy(o => o.Ref, StringComparer.Ordinal)];

    /// <summary>Whether an order may be removed. Null when it may; else why not.</summary>
    public static string? DeleteRefusal(int trips, int charges)
        => trips <= 0 && charges <= 0 ? null : HasTripsOrCharges;

    /// <summary>Remove an order that has neither trips nor charges. Null when removed; else why not.</summary>
    public async Task<string?> DeleteAsync(string reference, CancellationToken ct = default)
    {
        // The checks and the delete are separate calls. A trip or charge added between them is not
        // seen.
        var owned = await _charges.ForOwnerAsync(ChargeOwnerKind.Order, reference, ct).ConfigureAwait(false);
        // Without a trip store, an order is treated as having no trips.
        var trips = _trips is null ? 0 : (await _trips.ForOrderAsync(reference, ct).ConfigureAwait(false)).Count;
        // Charges in any state count, pending or not.
        if (DeleteRefusal(trips, owned.Count) is { } refused) { return refused; }
        await _orders.DeleteAsync(reference, ct).ConfigureAwait(false);
        return null;
    }
}
