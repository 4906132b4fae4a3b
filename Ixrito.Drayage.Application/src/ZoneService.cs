using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage.Application;

/// <summary>Zones and their postal-code memberships.</summary>
public sealed class ZoneService(IZoneStore zones, ILaneStore? lanes = null, TimeProvider? clock = null)
{
    /// <summary>The fallback zone's id.</summary>
    public const string FallbackId = "Z-99";

    /// <summary>The record a lane with no coverage drops to.</summary>
    public static Zone Fallback { get; } = new(FallbackId, "Unzoned", ZoneKind.Fallback, null, null, "");

    public const string FallbackIsFloor = "The fallback is the system’s floor. It is never edited or deleted.";

    public const string ReasonRequired = "A change dated other than today needs its reason.";

    public const string NameRequired = "A zone needs a name before it can be saved. The postal codes are the substance; the name is how a rate finds them.";
    public const string BasisRequired = "A new zone needs its basis — why it exists. Provenance reads it.";

    /// <summary>The refusal for deleting a zone that lanes and rates still name.</summary>
    public static string LanesNameIt(int lanes, int rates = 0) =>
        $"{lanes} lanes and {rates} rates name this zone. Repoint them before deleting it.";

    /// <summary>"Z-" and six digits.</summary>
    public static string Format(long n) => $"Z-{n:000000}";

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// The date is the clock's local date, not UTC, so near midnight it can differ from the UTC
    /// day. A supplied TimeProvider pins it in tests.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>Zones by id with the fallback last; each with its membership open today and how many lanes point at it.</summary>
    /// <remarks>
    /// Codes that resolve to more than one zone today are returned rather than taken silently.
    /// </remarks>
    public async Task<ZoneListing> ListAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<Zone> all = await zones.ListAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<ZoneMembership> rows = await zones.MembershipsAsync(cancellationToken).ConfigureAwait(false);
        // With no lane store, every zone reports zero lanes.
        IReadOnlyList<Lane> laneList = lanes is null ? [] : await lanes.ListAsync(cancellationToken).ConfigureAwait(false);
        DateOnly today = Today;

        // false sorts before true, so the fallback comes last and the other zones follow in
        // ordinal id order. Each row lists only the memberships open today.
        ZoneRow[] listed = [.. all.OrderBy(z => z.IsFallback).ThenBy(z => z.Id, StringComparer.Ordinal).Select(z => new ZoneRow(
            z,
            [.. rows.Where(m => m.ZoneId == z.Id && m.Covers(today)).OrderBy(m => m.PostalCode, StringComparer.Ordinal)],
            laneList.Count(l => l.DestinationKind == LaneDestinationKind.Zone && l.DestinationRef == z.Id)))];

        // This counts distinct codes, so a code held by two zones counts once here and also
        // appears in the overlap list.
        int covered = rows.Where(m => m.Covers(today)).Select(m => m.PostalCode).Distinct(StringComparer.Ordinal).Count();

        return new ZoneListing(listed, covered, Overlapping(rows, today));
    }

    /// <summary>
    /// The codes the rows say resolve to more than one zone on <paramref name="date"/>, in ordinal order.
    /// Listed, not hidden.
    /// </summary>
    public static IReadOnlyList<string> Overlapping(IEnumerable<ZoneMembership> rows, DateOnly date) =>
        [.. rows
            .Where(m => m.Covers(date))
            .GroupBy(m => m.PostalCode, StringComparer.Ordinal)
            .Where(g => g.Select(m => m.ZoneId).Distinct(StringComparer.Ordinal).Skip(1).Any())
            .Select(g => g.Key)
            .Order(StringComparer.Ordinal)];

    /// <summary>Save a zone. On create the id is allocated here and the created date is today.</summary>
    public async Task<(Zone? Saved, string? Refused)> SaveAsync(Zone zone, bool create, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(zone);

        // The flag and the id are checked separately, so a record that has either one is refused.
        if (zone.IsFallback || zone.Id == FallbackId)
            return (null, FallbackIsFloor);

        if (string.IsNullOrWhiteSpace(zone.Name))
            return (null, NameRequired);

        if (create && string.IsNullOrWhiteSpace(zone.Basis))
            return (null, BasisRequired);

        // Trimming happens after the blank checks, so a name of spaces alone is refused rather
        // than saved as empty. On an edit, Created keeps whatever value the caller passes.
        Zone saved = zone with
        {
            Id = create ? await zones.NextReferenceAsync(cancellationToken).ConfigureAwait(false) : zone.Id,
            Name = zone.Name.Trim(),
            Basis = zone.Basis.Trim(),
            Created = create ? Today : zone.Created,
        };

        await zones.SaveAsync(saved, create, cancellationToken).ConfigureAwait(false);
        return (saved, null);
    }

    /// <summary>
    /// One sentence naming, for each code, the other zones that also hold it.
    /// </summary>
    public static string AlsoHeld(IReadOnlyList<(string PostalCode, IReadOnlyList<Zone> Also)> held)
    {
        ArgumentNullException.ThrowIfNull(held);
        // Each Also list must be non-empty, which OtherHoldersAsync guarantees. An empty input
        // yields just ".".
        return string.Join("; ", held.Select(h => $"{h.PostalCode} is also in {ZonesList(h.Also)}")) + ".";
    }

    /// <summary>"A and B" / "A, B and C" — the zones' names joined.</summary>
    internal static string ZonesList(IReadOnlyList<Zone> zones) =>
        zones.Count == 1
            ? zones[0].Name
            : string.Join(", ", zones.Take(zones.Count - 1).Select(z => z.Name)) + " and " + zones[^1].Name;

    /// <summary>The refusal for a code that isn't five digits.</summary>
    public static string NotAPostalCode(string code) => $"{code} is not a postal code — five digits.";

    /// <summary>The badge above the codes box — Active carries codes, Empty is a saved zone with none, Draft isn't saved.</summary>
    public static string HeaderState(bool create, int codes) => codes != 0 ? "Active" : create ? "Draft" : "Empty";

    /// <summary>
    /// The postal codes a zone's memberships cover on <paramref name="date"/>, in ordinal order.
    /// </summary>
    public async Task<IReadOnlyList<string>> CodesOnAsync(string zoneId, DateOnly date, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ZoneMembership> rows = await zones.MembershipsAsync(cancellationToken).ConfigureAwait(false);
        return [.. rows.Where(m => m.ZoneId == zoneId && m.Covers(date)).Select(m => m.PostalCode).Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// For each of the given postal codes: the other zones whose memberships cover <paramref name="effFrom"/>.
    /// Codes held by no other zone are left out.
    /// </summary>
    public async Task<IReadOnlyList<(string PostalCode, IReadOnlyList<Zone> Also)>> OtherHoldersAsync(
        string zoneId, IEnumerable<string> codes, DateOnly effFrom, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ZoneMembership> rows = await zones.MembershipsAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<Zone> all = await zones.ListAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two zones share an id.
        Dictionary<string, Zone> byId = all.ToDictionary(z => z.Id, StringComparer.Ordinal);

        List<(string, IReadOnlyList<Zone>)> held = [];

        held.AddRange(codes
            .Distinct(StringComparer.Ordinal)
            .Select(c => (PostalCode: c, Also: (IReadOnlyList<Zone>)
                rows.Where(m => m.PostalCode == c && m.ZoneId != zoneId && m.Covers(effFrom) && byId.ContainsKey(m.ZoneId))
                        .Select(m => m.ZoneId).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
                        .Select(id => byId[id]).ToList()))
            .Where(x => x.Also.Count > 0));

        return held;
    }

    /// <summary>
    /// Save a zone and its codes by what changed: the zone record, and each code added or removed as its
    /// own membership — a removed code is cut on <paramref name="effFrom"/>, not deleted. The codes arrive
    /// trimmed and kept in the order they were listed in. A change dated other than today needs its reason.
    /// </summary>
    public async Task<(Zone? Saved, string? Refused)> SaveEditAsync(Zone zone, bool create, IReadOnlyList<string> codes,
        DateOnly effFrom, string? reason, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(codes);

        if (zone.IsFallback || zone.Id == FallbackId)
            return (null, FallbackIsFloor);

        if (string.IsNullOrWhiteSpace(zone.Name))
            return (null, NameRequired);

        if (create && string.IsNullOrWhiteSpace(zone.Basis))
            return (null, BasisRequired);

        // Input such as [" 10001", "10001", ""] becomes ["10001"]. Blanks are dropped, and
        // duplicates keep their first position.
        List<string> wanted = [.. codes.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.Ordinal)];
        // Only ASCII digits count, so "1234" and "1234a" are refused. The refusal names the first
        // bad code in listed order.
        string? bad = wanted.FirstOrDefault(c => c.Length != 5 || !c.All(char.IsAsciiDigit));
        if (bad is not null)
            return (null, NotAPostalCode(bad));

        IReadOnlyList<ZoneMembership> rows = await zones.MembershipsAsync(cancellationToken).ConfigureAwait(false);

        // Current holdings are read as of effFrom, not today. On create nothing is held, so every
        // wanted code counts as added.
        HashSet<string> mine = create
            ? []
            : [.. rows.Where(m => m.ZoneId == zone.Id && m.Covers(effFrom)).Select(m => m.PostalCode)];

        List<string> added = [.. wanted.Where(c => !mine.Contains(c))];
        // The order of removed codes follows the hash set and is not guaranteed.
        List<string> removed = [.. mine.Where(c => !wanted.Contains(c, StringComparer.Ordinal))];

        // This check comes after code validation, so bad codes are reported first. It also comes
        // before any write, so a refused edit stores nothing.
        if (effFrom != Today && string.IsNullOrWhiteSpace(reason))
            return (null, ReasonRequired);

        (Zone? saved, string? refused) = await SaveAsync(zone, create, cancellationToken).ConfigureAwait(false);
        // On create the id exists only after this save, so memberships must use saved.Id and not
        // zone.Id.
        if (saved is null)
            return (null, refused);

        // Removed codes are cut before new ones are added. Each call is a separate store write, so
        // a failure partway through keeps the writes that finished before it.
        foreach (string c in removed)
            await zones.CloseMembershipAsync(saved.Id, c, effFrom, cancellationToken).ConfigureAwait(false);

        foreach (string c in added)
            await zones.AddMembershipAsync(new ZoneMembership(saved.Id, c, effFrom, null), cancellationToken).ConfigureAwait(false);

        return (saved, null);
    }

    /// <summary>Record a code's membership in a zone; returns the refusal, <c>null</c> on success.</summary>
    public async Task<string?> AddMembershipAsync(ZoneMembership membership, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(membership);

        // Only the id is checked here. The membership's code and dates are passed through
        // unvalidated.
        if (membership.ZoneId == FallbackId)
            return FallbackIsFloor;

        await zones.AddMembershipAsync(membership, cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// The message always reports 0 rates, because only the lane count is passed on.
    /// </summary>
    public static string? DeleteRefusal(Zone zone, int lanesNamingIt) =>
        zone.IsFallback ? FallbackIsFloor : lanesNamingIt > 0 ? LanesNameIt(lanesNamingIt) : null;

    /// <summary>Refuses the fallback, or a zone a lane still names. Returns the refusal, <c>null</c> on success.</summary>
    public async Task<string?> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        Zone? zone = await zones.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (zone is null)
            return $"No zone {id}.";

        // With no lane store, lanes never block a deletion.
        int lanesNamingIt = lanes is null
            ? 0
            : (await lanes.ListAsync(cancellationToken).ConfigureAwait(false))
                .Count(l => l.DestinationKind == LaneDestinationKind.Zone && l.DestinationRef == id);

        string? refusal = DeleteRefusal(zone, lanesNamingIt);
        if (refusal is not null)
            return refusal;

        await zones.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        return null;
    }
}
