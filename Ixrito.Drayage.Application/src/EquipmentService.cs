namespace Ixrito.Drayage.Application;

/// <summary>
/// Thrown when an equipment unit's number is already on file, so a second cannot be recorded; the service turns this
/// into a refusal it can show.
/// </summary>
public sealed class EquipmentNumTakenException : InvalidOperationException
{
    /// <summary>
    /// This text matches NumTaken, so the two read the same wherever either is shown.
    /// </summary>
    public EquipmentNumTakenException() : base("That unit is already recorded.") { }
}

/// <summary>
/// The register of chassis, gensets and tri-axle trailers. A unit is added, corrected and dropped here, and walks
/// through hire, off-hire-due, the shop and idle. This is a state machine rather than a straight list, so
/// <see cref="Moves"/> is the whole of what one state accepts.
///
/// The rental is <em>not</em> raised here (<see cref="RentalIsRaised"/>).
///
/// <para>Everything here is plain arithmetic over a store, so it is reachable from a test with no server.</para>
/// </summary>
public sealed class EquipmentService(IEquipmentStore units, IContainerStore? containers = null, TimeProvider? clock = null)
{
    /// <summary>Refused at the service: without the number the unit is not recorded. This is returned rather than
    /// thrown.</summary>
    public const string NumRequired
        = "A unit needs its number before it can be saved — the pool owns it, not this app.";

    /// <summary>Refused: a unit needs a known type and a known pool.</summary>
    public const string KindOrPoolUnknown = "Pick the unit's type and pool.";

    /// <summary>"That unit is already recorded." The store said so (<see cref="EquipmentNumTakenException"/>).</summary>
    public const string NumTaken = "That unit is already recorded.";

    /// <summary>Off-hire is set by a person.</summary>
    public const bool OffHireDueIsSetByAPerson = true;

    /// <summary>The rental is not raised here; it is left for someone to raise.</summary>
    public const bool RentalIsRaised = false;

    // ----- time -----

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>The operator's calendar day, the one that drives days-on-hire.</summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    // ----- listing -----

    /// <summary>Every unit on file, each taken as of <see cref="Today"/>. Each row also carries the unit's days on
    /// hire and the containers that carry it as chassis or genset.</summary>
    public async Task<IReadOnlyList<EquipmentRow>> ListAsync(CancellationToken ct = default)
    {
        IReadOnlyList<EquipmentUnit> all = await units.ListAsync(ct).ConfigureAwait(false);
        // Without a container store, every row carries an empty container list rather than
        // failing.
        IReadOnlyList<Container> boxes = containers is null
            ? []
            : await containers.ListAsync(ct).ConfigureAwait(false);
        DateOnly today = Today;
        List<EquipmentRow> rows = [];
        // Each unit is taken as of today before its days on hire are counted, so the status and
        // count agree for the same day.
        rows.AddRange(all.Select(u => u.AsOf(today)).Select(u =>
        {
            int? days = u.DaysOnHire(today);
            List<Container> on = [];
            // Both sides are compared normalised, matching how SaveAsync stores Num. A container
            // naming the unit as both chassis and genset is still listed once, since each
            // container is tested once.
            on.AddRange(boxes.Where(c => Container.Normalise(c.Chassis) == u.Num || Container.Normalise(c.Genset) == u.Num));
            return new EquipmentRow(u, days, on);
        }));
        return rows;
    }

    // ----- saving -----

    /// <summary>
    /// Says what stops a save and gives the words that say why. It returns null when there is nothing wrong. Only the
    /// number and the two lookups (type and pool) are refused. Everything else is a fact about the unit that may not
    /// be known.
    /// </summary>
    public static string? SaveRefusal(EquipmentUnit unit)
    {
        // A number that normalises to nothing counts as missing, so whitespace alone is refused
        // like an empty number.
        if (Container.Normalise(unit.Num).Length == 0) return NumRequired;
        // Kind and pool must match an entry exactly, using ordinal string equality; a different
        // case or spacing is refused.
        if (!Kinds.Contains(unit.Kind) || !Pools.Contains(unit.Pool)) return KindOrPoolUnknown;
        return null;
    }

    /// <summary>
    /// Records a unit or corrects one. Before saving, it normalises the number, trims where the unit was last known
    /// and stamps <see cref="EquipmentUnit.ChangedAt"/>.
    /// <paramref name="create"/> is true for a unit being recorded and false for one being corrected.
    ///
    /// <para>The status and its dates are saved as given. Moves between states go through
    /// <see cref="TransitionAsync"/>.</para>
    /// </summary>
    public async Task<EquipmentSaved> SaveAsync(EquipmentUnit unit, bool create, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(unit);
        if (SaveRefusal(unit) is { } refusal) return new EquipmentSaved(null, refusal);

        // The caller's unit is left as given; only the returned copy carries the normalised
        // number, trimmed LastKnown and new stamp.
        EquipmentUnit stored = unit with
        {
            Num = Container.Normalise(unit.Num),
            LastKnown = unit.LastKnown.Trim(),
            ChangedAt = _clock.GetUtcNow()
        };

        try
        {
            await units.SaveAsync(stored, create, ct).ConfigureAwait(false);
        }
        catch (EquipmentNumTakenException)
        {
            return new EquipmentSaved(null, NumTaken);
        }

        return new EquipmentSaved(stored, null);
    }

    // ----- move a unit -----

    /// <summary>Moves the unit at <paramref name="num"/> along one edge of <see cref="Moves"/>, or says why
    /// not.</summary>
    /// <remarks>Moving into <see cref="EquipmentStatus.InShop"/> sets <see cref="EquipmentUnit.InShopSince"/> to
    /// today. Moving from <see cref="EquipmentStatus.Idle"/> to <see cref="EquipmentStatus.OnHire"/> sets
    /// <see cref="EquipmentUnit.OnHireSince"/> to today. Moving to <see cref="EquipmentStatus.OnHire"/> clears a
    /// <see cref="EquipmentUnit.ReturnBy"/> that has passed, so the unit does not read off-hire due at once. Every
    /// other move keeps the dates as they were.</remarks>
    public async Task<EquipmentSaved> TransitionAsync(string num, EquipmentStatus to, CancellationToken ct = default)
    {
        EquipmentUnit? row = await units.GetAsync(Container.Normalise(num), ct).ConfigureAwait(false);
        // The message repeats the number as typed, not as normalised.
        if (row is null) return new EquipmentSaved(null, $"No unit {num}.");

        // The move is checked against the status as of today, not the stored one, so a unit whose
        // stored status has aged into another state is judged by where it stands now.
        EquipmentUnit at = row.AsOf(Today);
        if (!Moves[at.Status].Contains(to))
            return new EquipmentSaved(null, $"A unit cannot move from {EquipmentUnit.Label(at.Status)} to {EquipmentUnit.Label(to)}.");

        DateOnly today = Today;
        EquipmentUnit moved = at with
        {
            Status = to,
            InShopSince = to == EquipmentStatus.InShop ? today : at.InShopSince,
            OnHireSince = to == EquipmentStatus.OnHire && at.Status == EquipmentStatus.Idle ? today : at.OnHireSince,
            ReturnBy = to == EquipmentStatus.OnHire && at.ReturnBy <= today ? null : at.ReturnBy,
            ChangedAt = _clock.GetUtcNow()
        };
        // Saved as a correction (create is false), since the unit was just read from the store.
        await units.SaveAsync(moved, false, ct).ConfigureAwait(false);
        return new EquipmentSaved(moved, null);
    }

    // ----- off-hire -----

    /// <summary>
    /// Takes a unit that is <see cref="EquipmentStatus.OffHireDue"/> off hire and moves it to
    /// <see cref="EquipmentStatus.Idle"/>. A unit on file in any other state is refused with
    /// <see cref="OffHireNeedsDue"/>.
    /// </summary>
    public async Task<EquipmentSaved> OffHireAsync(string num, CancellationToken ct = default)
    {
        EquipmentUnit? row = await units.GetAsync(Container.Normalise(num), ct).ConfigureAwait(false);
        // An unknown number is not refused here. It falls through to TransitionAsync, which
        // answers "No unit …" rather than OffHireNeedsDue.
        if (row is not null && row.AsOf(Today).Status != EquipmentStatus.OffHireDue)
            return new EquipmentSaved(null, OffHireNeedsDue);
        // Moves still applies, and OffHireDue → Idle is one of its edges, so a unit that passed
        // the check above moves to Idle.
        return await TransitionAsync(num, EquipmentStatus.Idle, ct).ConfigureAwait(false);
    }

    /// <summary>"Mark off-hire due first." This is the refusal <see cref="OffHireAsync"/> gives a unit that is not
    /// off-hire due.</summary>
    public const string OffHireNeedsDue = "Mark off-hire due first.";

    // ----- delete -----

    /// <summary>Drops a unit with no cascade at all. A container that carries the same number in
    /// <c>Container.Chassis</c> or <c>Container.Genset</c> is not cleared. The caller confirms first. Whether the
    /// unit is still on hire is not checked.</summary>
    public async Task DeleteAsync(string num, CancellationToken ct = default)
    {
        await units.DeleteAsync(Container.Normalise(num), ct).ConfigureAwait(false);
    }

    // ----- vocabulary -----

    /// <summary>The kinds a unit can be: chassis by length and axles, or genset.</summary>
    public static IReadOnlyList<string> Kinds { get; } = ["20ft chassis", "40ft chassis", "40ft tri-axle", "40ft twin chassis", "Genset"];

    /// <summary>The pools a unit can belong to.</summary>
    public static IReadOnlyList<string> Pools { get; } = ["DCLI", "TRAC Intermodal", "Line-owned", "Owned"];

    /// <summary>
    /// Where every status can go:
    /// <see cref="EquipmentStatus.OnHire"/> →
    /// (<see cref="EquipmentStatus.OffHireDue"/> or <see cref="EquipmentStatus.InShop"/>),
    /// <see cref="EquipmentStatus.OffHireDue"/> → (<see cref="EquipmentStatus.Idle"/> or
    /// <see cref="EquipmentStatus.OnHire"/>),
    /// <see cref="EquipmentStatus.InShop"/> → (<see cref="EquipmentStatus.Idle"/> or
    /// <see cref="EquipmentStatus.OnHire"/>),
    /// <see cref="EquipmentStatus.Idle"/> → (<see cref="EquipmentStatus.OnHire"/> or
    /// <see cref="EquipmentStatus.InShop"/>). Every other move is refused.
    /// </summary>
    public static IReadOnlyDictionary<EquipmentStatus, IReadOnlyList<EquipmentStatus>> Moves { get; } = new Dictionary<EquipmentStatus, IReadOnlyList<EquipmentStatus>>
    {
        [EquipmentStatus.OnHire]    = [EquipmentStatus.OffHireDue, EquipmentStatus.InShop],
        [EquipmentStatus.OffHireDue] = [EquipmentStatus.Idle, EquipmentStatus.OnHire],
        [EquipmentStatus.InShop]   = [EquipmentStatus.Idle, EquipmentStatus.OnHire],
        [EquipmentStatus.Idle]     = [EquipmentStatus.OnHire, EquipmentStatus.InShop]
    };
}
