namespace Ixrito.Drayage.Application;

/// <summary>
/// What is due and what is moving. READ-ONLY: every number points at a page that can act on it;
/// nothing is written from here. Containers are taken as they are - this reports status, it does
/// not run the demurrage engine. Reads against stores that are not wired return null, not zero.
/// </summary>
public sealed class OperationsService(
    IBookingStore? bookings = null, IBookingContainerStore? bookingContainers = null,
    IChargeStore? charges = null, TimeProvider? clock = null,
    OrderService? orders = null, IContainerStore? containers = null,
    IEquipmentStore? equipment = null)
{
    public async Task<OperationsSnapshot> SnapshotAsync(CancellationToken ct = default)
    {
        // The local date decides the last-free-day and off-hire checks, so the depot clock's zone
        // moves the day boundary.
        var today = DateOnly.FromDateTime((clock ?? TimeProvider.System).GetLocalNow().DateTime);

        int? missing = null;
        if (bookings is not null && bookingContainers is not null)
        {
            var open = (await bookings.ListAsync(ct).ConfigureAwait(false))
                .Where(b => b.Status != BookingStatus.Cancelled).Select(b => b.Ref)
                .ToHashSet(StringComparer.Ordinal);
            // A container counts only if its booking ref is in the open set. Refs of unknown or
            // cancelled bookings drop out, and blank or whitespace numbers count as missing.
            missing = (await bookingContainers.ListAsync(ct).ConfigureAwait(false))
                .Count(c => open.Contains(c.BookingRef) && string.IsNullOrWhiteSpace(c.Number));
        }

        int? onBoard = null, withoutDriver = null;
        IReadOnlyList<BoardTrip>? needing = null;
        if (orders is not null && await orders.BoardAsync(ct).ConfigureAwait(false) is { } board)
        {
            onBoard = board.OnBoard; withoutDriver = board.WithoutDriver.Count;
            // Only the first five trips without a driver are listed, while NeedingDriver keeps the
            // full count.
            needing = new List<BoardTrip>(board.WithoutDriver.Take(OperationsSnapshot.TripsListed).Select(x =>
            {
                var (o, line, status, drivers) = x;
                return new BoardTrip(o.Ref, line.Route,
                    $"Trip {line.Trip.Seq} · {Trips.Label(line.Trip.Type)}",
                    (drivers.FirstOrDefault() is { Length: > 0 } d ? d : "—") + (o.IsTwin ? " +1" : ""),
                    line.Trip.Window, status == ContainerStatus.Held);
            })).AsReadOnly();
        }

        int? atOrPast = null, held = null, offHireDue = null;
        if (containers is not null)
        {
            var all = await containers.ListAsync(ct).ConfigureAwait(false);
            // LfdDays of zero or less means the last free day is today or past. A null result (no
            // LFD) never matches, and returned containers are left out.
            atOrPast = all.Count(c => c.Status != ContainerStatus.Returned && c.LfdDays(today) is <= 0);
            held = all.Count(c => c.Status == ContainerStatus.Held);
        }
        if (equipment is not null)
            offHireDue = (await equipment.ListAsync(ct).ConfigureAwait(false))
                .Count(u => u.AsOf(today).Status == EquipmentStatus.OffHireDue);

        // No charges store - everything charge-shaped is null, NOT an empty ledger (that would
        // say "nothing to rate" and hide the unwired state). Containers and movement still report.
        if (charges is null) return new(today, missing, null, null, null, null,
            onBoard, withoutDriver, needing, atOrPast, held, offHireDue);

        // Every ChargeOwnerKind gets a list, even an empty one, so the Quote, Booking and Order
        // lookups below can never throw. Each owner is a separate read.
        var pending = new Dictionary<ChargeOwnerKind, IReadOnlyList<Charge>>();
        foreach (var owner in Enum.GetValues<ChargeOwnerKind>())
            pending[owner] = [.. (await charges.ListAsync(owner, ct).ConfigureAwait(false)).Where(c => c.State == ChargeState.Pending)];

        // The ordinal prefix match is case-sensitive, so a provenance in other casing is not
        // counted as unrated.
        int toRate = pending.Values.Sum(list => list.Count(c => c.Provenance.StartsWith("Unrated", StringComparison.Ordinal)));
        return new(today, missing, toRate,
            Charge.Net(pending[ChargeOwnerKind.Quote]), Charge.Net(pending[ChargeOwnerKind.Booking]),
            Charge.Net(pending[ChargeOwnerKind.Order]), onBoard, withoutDriver, needing,
            atOrPast, held, offHireDue);
    }
}
