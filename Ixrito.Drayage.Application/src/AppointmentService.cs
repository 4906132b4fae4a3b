
namespace Ixrito.Drayage.Application;

/// <summary>
/// The appointment board and the actions it takes (CRM.LR, OVERSEAS-84). Pure reads (the board) and
/// the runtime write path (request, confirm, cancel, move) live together — this is the import leg's
/// board; the trucker's request is CONTAINER-330. Every step demands the one before it: a window
/// for an available container, confirmation only from the terminal, the container carried to
/// <c>Appt_Set</c> with its pending delivery trip windowed in the same write, and nothing at all
/// for a held one (black-gate, AR.11) — a held container fails the request, the confirm, and any
/// move, exactly as it isn't held to order.
/// </summary>
public sealed class AppointmentService(
    IAppointmentStore appointments,
    IContainerStore containers,
    ITerminalStore terminals,
    IOrganizationDirectory? organizations = null,
    TimeProvider? clock = null,
    OrderService? orders = null,
    ITripStore? trips = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public const string NoPick = "Pick a container first, then an open window.";

    public const string SlotTaken = "That window is taken. A slot holds one container.";

    public const string NoSuchAppointment = "That appointment is no longer on the board.";

    public const string AlreadyConfirmed = "The terminal's confirmation is already recorded.";

    public const string NoContainerRecord =
        "The appointment's container has no record, so it has no status to set.";

    public const string OnlyRequestedCancels =
        "Only a requested window is cancelled. A confirmed one is moved instead.";

    public const string OnlyConfirmedMoves =
        "Only a confirmed window is moved. Cancel a request instead.";

    public const string HeldRefusal =
        "Held by customs. An appointment is refused until the hold clears.";

    public static string NotAWindow(IReadOnlyList<TimeOnly> windows) =>
        windows.Count == 0
            ? "This terminal's gate is not open long enough for a two-hour window."
            : "Pick one of this terminal's windows, "
                + $"{windows[0].ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)} "
                + $"to {windows[^1].AddHours(2).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)}.";

    private async Task<IReadOnlyList<TimeOnly>> WindowsAtAsync(string terminalId, CancellationToken ct) =>
        Appointments.WindowsFor((await terminals.GetAsync(terminalId, ct).ConfigureAwait(false))?.Gate);

    public static string NoTerminal(string number) =>
        $"{number} has no terminal. Set it on the container first.";

    public static string Missed(Appointment a) =>
        "Missed — no out-gate by "
            + $"{a.End.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)}.";

    public static string NotItsTerminal(string number, string terminal) =>
        $"{number} is at {terminal}. Request its window there.";

    public static string NotAvailable(string number, ContainerStatus status) =>
        $"{number} is {Order.Label(status)}. Only an available container is given a window.";

    public static string AlreadyRequested(Appointment open) =>
        $"{open.ContainerNum} already has {open.Ref} at {Appointments.WindowLabel(open.Window)}.";

    /// <summary>
    /// This is server-local time. Per-terminal dates use TerminalFacts with the terminal's time
    /// zone instead.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>True while the appointment is still open — requested or confirmed.</summary>
    public static bool IsOpen(Appointment a) =>
        a.Status is AppointmentStatus.Requested or AppointmentStatus.Confirmed;

    /// <summary>The on-hand waiting pool, loudest rank first (last free day, then box number).</summary>
    public async Task<AppointmentBoard> BoardAsync(
        DateOnly date,
        CancellationToken ct = default)
    {
        var rows = (await terminals.ListAsync(ct).ConfigureAwait(false)).OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var names = rows.ToDictionary(t => t.Id, t => t.Name, StringComparer.Ordinal);
        var zones = rows.ToDictionary(t => t.Id, t => t.TimeZone, StringComparer.Ordinal);

        var open = (await appointments.ListAsync(ct).ConfigureAwait(false)).Where(IsOpen).ToList();
        // If stored data ever holds two open appointments in one slot, only the first listed is
        // shown. ToDictionary would otherwise throw on the duplicate key.
        var slots = open
            .Where(a => a.Date == date)
            .GroupBy(a => (a.TerminalId, a.Window))
            .ToDictionary(g => g.Key, g => g.First());
        // Any box with an open appointment on any date is left out of the waiting pool, not just
        // boxes booked on the shown date.
        var held = open.Select(a => a.ContainerNum).ToHashSet(StringComparer.Ordinal);

        var waiting = (await containers.ListAsync(ct).ConfigureAwait(false))
            .Where(c => c.Status == ContainerStatus.Available && !held.Contains(c.Num))
            .ToList();

        // Containers with an empty line id are skipped in the lookup and show an empty line name.
        var lines = organizations is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : (await organizations.ByIdsAsync(
                [.. waiting.Select(c => c.SteamshipLineOrganizationId).Where(id => id.Length > 0).Distinct()],
                ct).ConfigureAwait(false)).ToDictionary(o => o.Id, o => string.IsNullOrEmpty(o.TradingName) ? o.Name : o.TradingName, StringComparer.Ordinal);

        // A missing last free day sorts last through MaxValue. Ties are broken by number, ordinal,
        // so the order stays stable.
        var needs = waiting
            .OrderBy(c => c.LastFreeDay ?? DateOnly.MaxValue)
            .ThenBy(c => c.Num, StringComparer.Ordinal)
            .Select(c => new NeedsRow(
                c,
                c.TerminalId.Length == 0 ? "" : names.GetValueOrDefault(c.TerminalId, c.TerminalId),
                lines.GetValueOrDefault(c.SteamshipLineOrganizationId, ""),
                c.LastFreeDay is { } day
                    && day <= TerminalFacts.LocalToday(_clock, zones.GetValueOrDefault(c.TerminalId))))
            .ToList();

        // The containers are listed a second time, unfiltered, because missed checking needs boxes
        // that are already in Appt_Set. Those were removed from the waiting list.
        var boxes = (await containers.ListAsync(ct).ConfigureAwait(false)).ToDictionary(c => c.Num, StringComparer.Ordinal);
        // Only slots on the shown date are checked for missed, each against that terminal's local
        // time.
        var missed = slots.Values.Where(a => IsMissed(a, boxes.GetValueOrDefault(a.ContainerNum),
            TerminalFacts.LocalNow(_clock, zones.GetValueOrDefault(a.TerminalId)))).Select(a => a.Ref).ToHashSet(StringComparer.Ordinal);

        var windows = rows.ToDictionary(t => t.Id, t => Appointments.WindowsFor(t.Gate), StringComparer.Ordinal);
        return new AppointmentBoard(date, rows, slots, needs, missed, windows);
    }

    /// <summary>
    /// Choose a window for this container, for this visit: the box must be picked and available
    /// and have a terminal, the window must be one the gate can offer and still free, and nothing
    /// else may hold the box.
    /// </summary>
    public async Task<AppointmentRequested> RequestAsync(
        string containerNum,
        string terminalId,
        DateOnly date,
        TimeOnly window,
        CancellationToken ct = default)
    {
        var box = string.IsNullOrWhiteSpace(containerNum)
            ? null
            : await containers.GetAsync(Container.Normalise(containerNum), ct).ConfigureAwait(false);
        if (box is null)
            return new AppointmentRequested(null, NoPick);

        var windows = await WindowsAtAsync(terminalId, ct).ConfigureAwait(false);
        // The window is validated against the requested terminal before the box's own terminal is
        // compared. A bad window at the wrong terminal therefore reports the window, not the
        // terminal mismatch.
        if (!windows.Contains(window))
            return new AppointmentRequested(null, NotAWindow(windows));

        // Held is tested before the general availability check so that customs holds get their own
        // message.
        if (box.Status == ContainerStatus.Held)
            return new AppointmentRequested(null, HeldRefusal);

        if (box.Status != ContainerStatus.Available)
            return new AppointmentRequested(null, NotAvailable(box.Num, box.Status));
        if (box.TerminalId.Length == 0)
            return new AppointmentRequested(null, NoTerminal(box.Num));
        async Task<string> named(string id) => (await terminals.GetAsync(id, ct).ConfigureAwait(false))?.Name ?? id;
        if (box.TerminalId != terminalId)
            return new AppointmentRequested(null,
                NotItsTerminal(box.Num, await named(box.TerminalId).ConfigureAwait(false)));

        // One open window per box — a client that asks twice is told of the open window, not given a second.
        var all = (await appointments.ListAsync(ct).ConfigureAwait(false)).Where(IsOpen).ToList();
        // This is checked before the slot check, so a box that already has an open window is told
        // which one, even if the slot it asked for is also taken.
        if (all.FirstOrDefault(a => a.ContainerNum == box.Num) is { } open)
            return new AppointmentRequested(null, AlreadyRequested(open));
        // One container per terminal, date and window among open appointments. Cancelled ones are
        // deleted, so their slots free up.
        if (all.Any(a => a.TerminalId == terminalId && a.Date == date && a.Window == window))
            return new AppointmentRequested(null, SlotTaken);

        var created = new Appointment(
            await appointments.NextReferenceAsync(ct).ConfigureAwait(false),
            terminalId,
            date,
            window,
            box.Num,
            AppointmentKind.ImportPickup,
            AppointmentStatus.Requested,
            _clock.GetUtcNow());
        // This check-then-save runs without a lock, so two concurrent requests can both pass the
        // slot check above.
        await appointments.SaveAsync(created, create: true, ct).ConfigureAwait(false);
        return new AppointmentRequested(created, null);
    }

    /// <summary>
    /// The terminal confirms the window, and with it the container: it moves to <c>Appt_Set</c>.
    /// A held container is refused outright, server-side, whatever the board offered — AR.11.
    /// </summary>
    public async Task<AppointmentConfirmed> ConfirmAsync(
        string appointmentRef,
        CancellationToken ct = default)
    {
        var all = await appointments.ListAsync(ct).ConfigureAwait(false);
        if (all.FirstOrDefault(a => a.Ref == appointmentRef) is not { } a)
            return new AppointmentConfirmed(null, null, null, NoSuchAppointment);
        if (a.Status == AppointmentStatus.Confirmed)
            return new AppointmentConfirmed(null, null, null, AlreadyConfirmed);

        var box = await containers.GetAsync(a.ContainerNum, ct).ConfigureAwait(false);
        if (box is null)
            return new AppointmentConfirmed(null, null, null, NoContainerRecord);
        if (box.Status == ContainerStatus.Held)
            return new AppointmentConfirmed(null, null, null, HeldRefusal);

        // Held is checked first so a held box gets the customs message rather than the generic
        // lifecycle refusal for that status.
        if (Lifecycle.EventRefusal(box.Num, box.Status, ContainerStatus.ApptSet) is { } refusal)
            return new AppointmentConfirmed(null, null, null, refusal);

        var now = _clock.GetUtcNow();
        // PriorStatus is cleared, so the container keeps no record of the status it moved from.
        var moved = box with { Status = ContainerStatus.ApptSet, PriorStatus = null, ChangedAt = now };
        // The container is saved before the trip and the appointment. The writes are separate
        // calls, so a failure after this line leaves the container in Appt_Set while the
        // appointment still reads Requested.
        await containers.SaveAsync(moved, create: false, ct).ConfigureAwait(false);

        // The pending delivery trip goes out to this window in the same write (§2.6 C, OVERSEAS-84).
        Trip? windowed = null;
        // Sets the trip only when an open order carries this container and that order has a
        // pending delivery trip. With no order or trip store, or no such trip, the confirmation
        // still succeeds and windowed stays null.
        if (await PullTripAsync(box.Num, ct).ConfigureAwait(false) is { } trip)
        {
            windowed = trip with
            {
                Date = a.Date,
                Start = a.Window,
                End = a.End,
            };
            // PullTripAsync returns null whenever trips is null, so a trip reaching here means the
            // store is present.
            await trips!.SaveAsync(windowed, create: false, ct).ConfigureAwait(false);
        }

        var confirmed = a with { Status = AppointmentStatus.Confirmed, ChangedAt = now };
        // Written last, once the container and trip are already saved. Because the appointment is
        // still Requested until here, a second confirm is not refused as AlreadyConfirmed before
        // this write lands.
        await appointments.SaveAsync(confirmed, create: false, ct).ConfigureAwait(false);
        return new AppointmentConfirmed(confirmed, moved, windowed, null);
    }

    /// <summary>Cancel a requested window. Only a requested one is cancelled.</summary>
    public async Task<string?> CancelAsync(string appointmentRef, CancellationToken ct = default)
    {
        var a = (await appointments.ListAsync(ct).ConfigureAwait(false)).FirstOrDefault(x => x.Ref == appointmentRef);
        if (a is null)
            return NoSuchAppointment;
        // Confirmed appointments are refused here. They are meant to be moved, never deleted.
        if (a.Status != AppointmentStatus.Requested)
            return OnlyRequestedCancels;
        await appointments.DeleteAsync(a.Ref, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Move a confirmed window — by the terminal, not the trucker. The container's status does not
    /// move (OVERSEAS-84); the pending trip is windowed only if the server still reads it Pending,
    /// and the caller's <c>Refusal</c> owns both results.
    /// </summary>
    public async Task<(Appointment? Moved, Trip? Trip, string? Refusal)> MoveAsync(
        string appointmentRef,
        TimeOnly window,
        CancellationToken ct = default)
    {
        var all = await appointments.ListAsync(ct).ConfigureAwait(false);
        if (all.FirstOrDefault(a => a.Ref == appointmentRef) is not { } appointment)
            return (null, null, NoSuchAppointment);
        if (appointment.Status != AppointmentStatus.Confirmed)
            return (null, null, OnlyConfirmedMoves);

        var box = await containers.GetAsync(appointment.ContainerNum, ct).ConfigureAwait(false);
        if (box?.Status == ContainerStatus.Held)
            return (null, null, HeldRefusal);

        var windows = await WindowsAtAsync(appointment.TerminalId, ct).ConfigureAwait(false);
        if (!windows.Contains(window))
            return (null, null, NotAWindow(windows));

        // The appointment's own ref is excluded, so moving to the window it already holds is
        // allowed and just rewrites the same slot.
        if (all.Where(IsOpen).Any(a =>
            a.Ref != appointment.Ref && a.TerminalId == appointment.TerminalId
            && a.Date == appointment.Date && a.Window == window))
            return (null, null, SlotTaken);

        // The date is kept. A move only changes the window within the same day, so the slot check
        // above compares against the original date.
        var moved = appointment with { Window = window, ChangedAt = _clock.GetUtcNow() };

        Trip? windowed = null;
        // The container's status is not touched on a move. Only a still-pending delivery trip
        // follows the new window.
        if (await PullTripAsync(appointment.ContainerNum, ct).ConfigureAwait(false) is { } trip)
        {
            windowed = trip with { Date = moved.Date, Start = moved.Window, End = moved.End };
            await trips!.SaveAsync(windowed, create: false, ct).ConfigureAwait(false);
        }

        await appointments.SaveAsync(moved, create: false, ct).ConfigureAwait(false);
        return (moved, windowed, null);
    }

    /// <summary>
    /// Missed — its window's time is gone with nothing out the gate — until someone moves it.
    /// Honest off the container rather than a flag someone forgot to clear (Spec §2.8).
    /// </summary>
    public static bool IsMissed(Appointment a, Container? box, DateTimeOffset terminalNow) =>
        a.Status == AppointmentStatus.Confirmed && box is not null
        && box.Status == ContainerStatus.ApptSet
        && (DateOnly.FromDateTime(terminalNow.DateTime) > a.Date
            || (DateOnly.FromDateTime(terminalNow.DateTime) == a.Date
                && TimeOnly.FromDateTime(terminalNow.DateTime) >= a.End));

    private async Task<Trip?> PullTripAsync(string number, CancellationToken ct)
    {
        if (orders is null || trips is null)
            return null;
        var reads = await orders.ReadsAsync(ct).ConfigureAwait(false);
        var open = (await orders.ListAsync(ct).ConfigureAwait(false))
            .Select(r => r.Order)
            .FirstOrDefault(o => OrderService.IsOpen(reads.StatusOf(o)) && reads.Carries(o, number));
        if (open is null)
            return null;
        return (await trips.ForOrderAsync(open.Ref, ct).ConfigureAwait(false))
            .Where(t => t.Type == TripType.PullFromTerminal && t.Status == TripStatus.Pending)
            .OrderBy(t => t.Seq)
            .FirstOrDefault();
    }
}
