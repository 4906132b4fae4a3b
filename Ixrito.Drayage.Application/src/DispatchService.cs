using System.Text.Json;
using Ixrito.Application;
using Ixrito.Application.Relay;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrito.Drayage.Application;

public static class DrayageClientRegistration
{
    public static IServiceCollection AddDrayageClient(
        this IServiceCollection services, RelayClient relay)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(relay);

        services.AddSingleton<IGeometryTiles>(PlatformRelay.GeometryTiles(relay));
        services.AddSingleton<IMapTiles>(PlatformRelay.MapTiles(relay));
        return services.AddRelayedDrayagePorts(relay);
    }
}

/// <summary>
/// A driver taking a trip off the board. Capacity, hours on duty, insurance and the held
/// and reefer refusals are checked on the driver and the order before the board changes.
/// </summary>
public sealed class DispatchService(
    OrderService orders,
    ITripStore trips,
    DriverService drivers,
    TimeProvider? clock = null,
    IContainerStore? containers = null,
    IYardStore? yards = null,
    IYardPositionStore? positions = null)
{
    /// <summary>
    /// A held unit never reaches a driver — the product's own rule, enforced here at
    /// the single place a driver is attached, not on the screen that reads the flag.
    /// </summary>
    public const string HeldRefusal = "That container is on a customs hold — no driver may take the trip.";

    /// <summary>A 40' reefer needs the reefer endorsement; a dry driver is refused.</summary>
    public const string ReeferRefusal = "No reefer endorsement; this move carries a genset.";

    public const string NoTrip = "That trip is no longer on the board.";

    /// <summary>Completed is history; only a pending trip is dispatched.</summary>
    public const string NotPending = "That trip is completed. Only a pending trip is dispatched.";
    public const string NoSuchDriver = "That driver is not on duty.";

    public const string ReeferSize = "40RH";
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// The host's own clock; &quot;today&quot; is a day on the operator's wall, never the
    /// machine's UTC.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>The trip's day — a trip with no date is on the shift day.</summary>
    public DateOnly TripDay(Trip trip) => trip.Date ?? Today;

    /// <summary>
    /// The count is the driver's other pending trips on the same day, so the message shows how many
    /// already fill the sheet.
    /// </summary>
    public static string CapacityRefusal(int open) =>
        $"At capacity — {open} open trips on the run sheet.";

    /// <summary>
    /// Invariant culture keeps the month name the same on every host, so 3 Feb 2025 always reads "3
    /// Feb 2025".
    /// </summary>
    public static string InsuranceRefusal(DateOnly expired) =>
        "Insurance expired " + expired.ToString("d MMM yyyy",
            System.Globalization.CultureInfo.InvariantCulture) +
        ". A subcontractor cannot be dispatched uninsured.";

    /// <summary>
    /// Planned minutes are split into hours and zero-padded minutes: 135 gives "2h 15m", and 60
    /// gives "1h 00m".
    /// </summary>
    public static string HoursRefusal(int left, int planned) =>
        $"{DriverService.HoursLeft(left)}; this trip plans {planned / 60}h {planned % 60:00}m.";

    /// <summary>
    /// Endorsements are split on a middle dot or a comma and trimmed, so "Hazmat · reefer" counts
    /// and case does not matter.
    /// </summary>
    public static bool HasReefer(string endorsements) =>
        endorsements.Split(['·', ','], StringSplitOptions.TrimEntries)
            .Any(e => e.Equals("Reefer", StringComparison.OrdinalIgnoreCase));

    /// <summary>A driver leaves the board when the company deactivates him or he is off today.</summary>
    public static bool OnDuty(DriverRow row) =>
        row.Organization?.Status != OrganizationStatus.Inactive && !row.OffToday;

    /// <summary>Every order still open, with its driver-facing label and its customer name.</summary>
    public async Task<IReadOnlyList<BoardRow>> BoardAsync(CancellationToken ct = default)
    {
        // The status reads are loaded once and used for both the open filter and the container
        // numbers and line sizes below.
        var reads = await orders.ReadsAsync(ct).ConfigureAwait(false);
        // Ordinal ordering on the reference keeps the board order the same whatever the host
        // culture.
        var open = (await orders.ListAsync(ct).ConfigureAwait(false))
            .Where(r => OrderService.IsOpen(reads.StatusOf(r.Order)))
            .OrderBy(r => r.Order.Ref, StringComparer.Ordinal)
            .ToList();
        var legs = await trips.ListAsync(ct).ConfigureAwait(false);
        var label = await orders.LabelsAsync(ct).ConfigureAwait(false);
        // ToDictionary throws if two drivers share an organization id.
        var names = (await drivers.ListAsync(ct).ConfigureAwait(false))
            .ToDictionary(d => d.Driver.OrganizationId, d => d.Name, StringComparer.Ordinal);
        var board = new List<BoardRow>();
        foreach (var (order, customer) in open.Select(r => (r.Order, r.Customer)))
        {
            var mine = legs.Where(t => t.OrderRef == order.Ref).ToList();
            // An open order with no current trip has nothing to dispatch, so it is left off the
            // board.
            if (Trips.Current(mine) is not { } current)
            {
                continue;
            }
            // One 40RH line is enough to mark the whole order as reefer.
            var reefer = order.LineIds.Any(id =>
                reads.Lines.TryGetValue(id, out var line) && line.Size == ReeferSize);
            board.Add(new BoardRow(
                order,
                new TripRow(current, label(current.From), label(current.To), null),
                mine.Count,
                reads.StatusOf(order),
                reads.NumbersOf(order),
                customer?.Name ?? order.CustomerOrganizationId,
                current.DriverId is { Length: > 0 } by ? names.GetValueOrDefault(by, by) : null,
                reefer));
        }
        return board;
    }

    /// <summary>
    /// A row matches a filter word on what an operator types: the order, the customer,
    /// the driver, the route, the container numbers.
    /// </summary>
    public static bool Matches(BoardRow row, BoardChip chip, string search)
    {
        var byType = chip switch
        {
            BoardChip.NoDriver => row.Trip.NeedsDriver,
            BoardChip.PullFromTerminal => row.Trip.Type == TripType.PullFromTerminal,
            BoardChip.DeliverToConsignee => row.Trip.Type == TripType.DeliverToConsignee,
            BoardChip.EmptyReturn => row.Trip.Type == TripType.EmptyReturn,
            BoardChip.RailDrayage => row.Trip.Type == TripType.RailDrayage,
            _ => true,
        };
        var q = search.Trim();
        // The chip filter decides first; the search text only narrows rows that already passed it.
        if (!byType)
        {
            return false;
        }
        // Empty or all-blank search matches every row; a null driver name is searched as an empty
        // string.
        return q.Length == 0
            || new[] { row.Order.Ref, row.Customer, row.DriverName ?? "", row.Current.Route }
                .Concat(row.Numbers)
                .Any(s => s.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Who is working today — on duty, with the today-work this asks of them.</summary>
    public async Task<IReadOnlyList<DutyRow>> OnDutyAsync(CancellationToken ct = default)
    {
        var today = Today;
        var board = new List<DutyRow>();
        var all = await drivers.ListAsync(ct).ConfigureAwait(false);
        board.AddRange(all
            .Where(OnDuty)
            .Select(r =>
            {
                // Only trips dated today count here; undated trips are left out, even though
                // TripDay treats them as today.
                var mine = r.Trips.Where(t => t.Date == today).ToList();
                return new DutyRow(r, mine, mine.Count(t => t.Status == TripStatus.Pending));
            }));
        return board.AsReadOnly();
    }

    /// <summary>
    /// The company's own rules against a driver and a trip, in operator words — shown on
    /// the driver before the trip is taken. <c>null</c> is no reason not to take it.
    /// </summary>
    public string? Refusal(BoardRow row, DutyRow duty)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(duty);
        var trip = row.Trip;
        // The checks run in a fixed order, and the first refusal found is the one the operator
        // sees.
        if (row.Held)
        {
            return HeldRefusal;
        }
        if (row.Reefer && !duty.Reefer)
        {
            return ReeferRefusal;
        }
        var driver = duty.Driver.Driver;
        // A subcontractor's insurance lapsed — dispatch is barred.
        if (driver.Subcontracted && driver.InsuranceExpiry is { } expiry && expiry < TripDay(trip))
        {
            return InsuranceRefusal(expiry);
        }
        // The trip being assigned is taken out so its own hours are not counted twice if the
        // driver already has it.
        var today = duty.Today.Where(t => t.Ref != trip.Ref).ToList();
        var on = TripDay(trip);
        // An undated pending trip counts on the shift day, the same rule TripDay uses; with a cap
        // of 3, three other trips there refuse a fourth.
        if (duty.Driver.Trips.Count(t =>
                t.Ref != trip.Ref && t.Status is TripStatus.Pending && (t.Date ?? Today) == on) is var day
            && driver.TripsPerDay is { } cap && day >= cap)
        {
            return CapacityRefusal(day);
        }
        // Hours are checked only when both times are set and the end is after the start; otherwise
        // the trip passes this check.
        if (trip.Start is { } begins && trip.End is { } until && until > begins)
        {
            var planned = (int)(until - begins).TotalMinutes;
            // Minutes left are worked out from the driver's other trips today, not from the trip's
            // own day.
            var left = DriverService.MinutesLeft(today, Today);
            if (planned > left)
            {
                return HoursRefusal(left, planned);
            }
        }
        return null;
    }

    /// <summary>
    /// Takes a trip off the board for a driver, or hands it back (<paramref name="driverId"/>
    /// null). A trip with nothing to do with it is refused rather than tidied away.
    /// </summary>
    public async Task<TripTaken> TakeAsync(string tripRef, string? driverId, CancellationToken ct = default)
    {
        var board = await BoardAsync(ct).ConfigureAwait(false);
        // A trip not on the board is looked up again only to tell completed apart from gone.
        if (board.FirstOrDefault(r => r.Trip.Ref == tripRef) is not { } row)
        {
            var gone = (await trips.ListAsync(ct).ConfigureAwait(false))
                .FirstOrDefault(t => t.Ref == tripRef);
            return new TripTaken(null, gone?.Status == TripStatus.Completed ? NotPending : NoTrip, null);
        }
        var priorId = row.Trip.DriverId;
        var prior = priorId is { Length: > 0 } ? row.DriverName : null;
        // Handing a trip back skips every refusal, even for a held container.
        if (driverId is null)
        {
            var cleared = row.Trip with { DriverId = null };
            await trips.SaveAsync(cleared, false, ct).ConfigureAwait(false);
            return new TripTaken(cleared, null, prior);
        }
        // The hold is checked before the driver lookup, so a held trip is refused even for an
        // unknown driver.
        if (row.Held)
        {
            return new TripTaken(null, HeldRefusal, null);
        }
        // A driver who is inactive or off today is not in the duty list, so he reads as not on
        // duty.
        var duty = (await OnDutyAsync(ct).ConfigureAwait(false)).FirstOrDefault(d => d.Id == driverId);
        if (duty is null)
        {
            return new TripTaken(null, NoSuchDriver, null);
        }
        var refusal = Refusal(row, duty);
        if (refusal is not null)
        {
            return new TripTaken(null, refusal, null);
        }
        var taken = row.Trip with { DriverId = driverId };
        await trips.SaveAsync(taken, false, ct).ConfigureAwait(false);
        // The previous driver is reported only when the trip actually changed hands, not when it
        // is reassigned to the same driver.
        return new TripTaken(taken, null, prior is not null && row.Trip.DriverId != driverId ? prior : null);
    }

    public const string NoDriverToComplete =
        "A trip is completed by its driver. Take the trip first.";
    public const string NoYards =
        "That trip ends at a yard this host does not know, so the unit cannot be gated.";

    /// <summary>
    /// Completes a trip that already has its driver: the one server call that lets a
    /// driver say a container has moved. Completing the trip is what moves the container
    /// — the driver never picks a status on it.
    /// </summary>
    public async Task<TripCompleted> CompleteAsync(string tripRef, CancellationToken ct = default)
    {
        var board = await BoardAsync(ct).ConfigureAwait(false);
        if (board.FirstOrDefault(r => r.Trip.Ref == tripRef) is not { } row)
        {
            var gone = (await trips.ListAsync(ct).ConfigureAwait(false)).FirstOrDefault(t => t.Ref == tripRef);
            return new TripCompleted(null, [],
                gone?.Status == TripStatus.Completed ? NotPending : NoTrip, null);
        }
        // Only a trip with a driver can be completed.
        if (row.Trip.DriverId is not { Length: > 0 })
        {
            return new TripCompleted(null, [], NoDriverToComplete, null);
        }
        var reads = await orders.ReadsAsync(ct).ConfigureAwait(false);
        // The new status depends on the trip type and the kind of end it reaches, and every
        // container on the order gets it.
        var status = Lifecycle.ByTrip(row.Trip.Type, row.Trip.To.Kind);
        var moved = new List<Container>();
        foreach (var number in row.Numbers)
        {
            // A single unknown or blank number refuses the whole trip, so containers are never
            // only partly moved.
            if (containers is null || number.Length == 0
                || !reads.Boxes.TryGetValue(Container.Normalise(number), out var box))
            {
                return new TripCompleted(null, [],
                    "This order's container is not a container record yet, so it has no status " +
                    "to move. Enter it on Containers first.", null);
            }
            // The stored container hold is checked again here, apart from the board's held flag.
            if (box.Status == ContainerStatus.Held)
            {
                return new TripCompleted(null, [], HeldRefusal, null);
            }
            var refused = Lifecycle.EventRefusal(box.Num, box.Status, status);
            if (refused is not null)
            {
                return new TripCompleted(null, [], refused, null);
            }
            moved.Add(box with
            {
                Status = status,
                PriorStatus = null,
                ChangedAt = _clock.GetUtcNow(),
                OutGatedOn = status == ContainerStatus.OutGated ? Today : box.OutGatedOn,
            });
        }
        // A container on the board with nothing behind it as a container is not
        // completable as a container move — refused here, not silently skipped.
        if (moved.Count == 0)
        {
            return new TripCompleted(null, [],
                "This order's container is not a container record yet, so it has no status " +
                "to move. Enter it on Containers first.", null);
        }
        // Gate it into its yard and gate it out of its own: the trip that ends at the
        // yard is the gate-in, and the one that starts there is the gate-out.
        var gateIns = new List<YardPosition>();
        // Every refusal comes before any write, so a refused completion leaves containers, yard
        // slots and the trip as they were.
        if (row.Trip.To.Kind == TripEndKind.Yard || row.Trip.From.Kind == TripEndKind.Yard)
        {
            if (yards is null || positions is null)
            {
                return new TripCompleted(null, [], NoYards, null);
            }
            // Slots are read once; new gate-ins are added to the occupied list so two boxes never
            // get the same slot.
            var occupied = (await positions.ListAsync(ct).ConfigureAwait(false)).ToList();
            if (row.Trip.To.Kind == TripEndKind.Yard)
            {
                var yard = (await yards.ListAsync(ct).ConfigureAwait(false))
                    .FirstOrDefault(y => y.Id == row.Trip.To.Id);
                if (yard is null)
                {
                    return new TripCompleted(null, [], NoYards, null);
                }
                foreach (var box in moved)
                {
                    var allowed = Yards.BlocksFor(box.Status);
                    var position = Yards.FirstOpen(yard, allowed, occupied.Concat(gateIns));
                    if (position is null)
                    {
                        return new TripCompleted(null, [], Yards.Full(yard, allowed), null);
                    }
                    gateIns.Add(new YardPosition(yard.Id, position, box.Num, YardUnitKind.Container, _clock.GetUtcNow()));
                }
            }
            if (row.Trip.From.Kind == TripEndKind.Yard)
            {
                // Only slots in the origin yard holding one of the moved containers are freed.
                foreach (var position in occupied.Where(p =>
                             p.YardId == row.Trip.From.Id && moved.Any(b => b.Num == p.UnitNum)))
                {
                    await positions.DeleteAsync(position.YardId, position.Position, ct).ConfigureAwait(false);
                }
            }
        }
        foreach (var box in moved)
        {
            // Containers are saved first and the trip is marked completed last.
            await containers!.SaveAsync(box, false, ct).ConfigureAwait(false);
        }
        foreach (var gateIn in gateIns)
        {
            await positions!.SaveAsync(gateIn, ct).ConfigureAwait(false);
        }
        var done = row.Trip with { Status = TripStatus.Completed };
        await trips.SaveAsync(done, false, ct).ConfigureAwait(false);
        return new TripCompleted(done, moved, null, gateIns);
    }
}
