using System.Globalization;
using System.Text.RegularExpressions;
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Checks, lists and saves rates against their tariffs, and names their ends the way a clerk
/// reads them. A rate prices a charge on a route; joining the two is the job of this service.
/// </summary>
public sealed class RateService
{
    public RateService(
        IRateStore rates,
        ITariffStore tariffs,
        ITerminalStore? terminals = null,
        IZoneStore? zones = null,
        IPlaceStore? places = null,
        TimeProvider? clock = null,
        IChargeCodeDirectory? chargeCodes = null,
        IOrganizationDirectory? organizations = null)
    {
        _rates = rates;
        _tariffs = tariffs;
        _terminals = terminals;
        _zones = zones;
        _places = places;
        _clock = clock;
        _chargeCodes = chargeCodes;
        _organizations = organizations;
    }

    private readonly IRateStore _rates;
    private readonly ITariffStore _tariffs;
    private readonly ITerminalStore? _terminals;
    private readonly IZoneStore? _zones;
    private readonly IPlaceStore? _places;
    private readonly TimeProvider? _clock;
    private readonly IChargeCodeDirectory? _chargeCodes;
    private readonly IOrganizationDirectory? _organizations;

    /// <summary>
    /// Names the tariff's tenant (S-11) for a page of tariffs: one ByIds lookup for the page,
    /// keyed by the organization id a tariff carries. Without an organization directory, or
    /// when accounting is not composed, the result is empty.
    /// </summary>
    private async Task<Dictionary<string, string>> PartyNamesAsync(
        IEnumerable<Tariff> tariffList, CancellationToken ct)
    {
        // Tariffs without a party, or with an empty one, are left out. Each id is asked for once.
        var ids = tariffList.Select(t => t.PartyOrganizationId)
            .OfType<string>().Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // Checked after building the ids, so a page with no parties never reaches the directory.
        if (_organizations is null || ids.Count == 0)
        { return new Dictionary<string, string>(StringComparer.Ordinal); }
        try
        {
            return (await _organizations.ByIdsAsync(ids, ct).ConfigureAwait(false))
                .ToDictionary(
                    o => o.Id,
                    o => o.TradingName ?? o.Name,
                    StringComparer.Ordinal);
        }
        catch (AccountingNotComposedException)
        { return new Dictionary<string, string>(StringComparer.Ordinal); }
    }

    /// <summary>A rate cannot be saved without its reference.</summary>
    public const string IdRequired =
        "A rate needs its reference before it can be saved — rates are versioned by hand so the reference survives a dispute.";

    /// <summary>The route is read out of whatever the clerk keys, never asked for separately. S-3 line 29.</summary>
    public const string EndsRequired = "Pick an origin and a destination. The service type is read out of them, never typed.";

    /// <summary>S-3: a move with a door at both ends is not port drayage.</summary>
    public const string NotPortDrayage =
        "SD/SD is not port drayage. A door-to-door move is a transload — a different product (S-2). One end must be a port or terminal.";

    /// <summary>S-3 line 30. Two lines for one move would both be billed, or neither.</summary>
    public const string Duplicate =
        "{0} already prices {1} → {2} on {3} from {4}. Close it or change an end.";

    public const string FlatNeedsPrice = "A flat rate needs its price.";
    public const string PerMileNeedsRate = "A per-mile rate needs the rate per mile.";
    public const string ScaleNeedsPrice = "Tick at least one equipment type and give it a price.";
    public const string TariffRequired = "Pick the tariff this rate belongs to.";
    public const string TariffUnknown = "That tariff does not exist.";
    public const string ChargeRequired = "Pick the charge this rate prices.";
    public const string RangeBackwards = "A rate’s range ends on or after the day it starts.";

    /// <summary>The store reports its own race; the clerk sees it as a taken reference.</summary>
    public const string IdTaken = "Another rate already has that reference.";

    public static string MoveType(Rate rate) =>
        rate.Origin is { } origin && rate.Destination is { } destination
            ? $"{origin.Type} → {destination.Type}"
            : "—";

    public static string From(Rate rate) =>
        rate.From?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "its start";

    /// <summary>"CY" for a port or terminal, "SD" for any other end, "—" for no end at all.</summary>
    public static string EndKind(RateEndpoint? end) => end?.Type switch
    {
        null => "—",
        RateEndpointType.Port or RateEndpointType.Terminal => "CY",
        _ => "SD",
    };

    /// <summary>The table's Service column: the route's two ends in S-3's own words.</summary>
    public static string Service(Rate rate) => $"{EndKind(rate.Origin)}/{EndKind(rate.Destination)}";

    /// <summary>
    /// How exact an end is — S-17's ladder: a Site first, then a Terminal, a Port, a Zone,
    /// and a City last. <c>null</c> for no end or any other kind.
    /// </summary>
    public static int? Rank(RateEndpoint? end) => end?.Type switch
    {
        RateEndpointType.Site => 1,
        RateEndpointType.Terminal => 2,
        RateEndpointType.Port => 3,
        RateEndpointType.Zone => 4,
        RateEndpointType.City => 6,
        _ => null,
    };

    /// <summary>
    /// How exact a rate is: the rank of its door end, or of its destination when it has none (S-17).
    /// </summary>
    public static int? Rank(Rate rate)
    {
        var door = DoorEnd(rate);
        // Example: a port-to-site rate has the site as its door, so its rank is 1. A CY/CY rate is
        // ranked by its destination.
        return door is null ? Rank(rate.Destination) : Rank(door);
    }

    /// <summary>
    /// The end a rate is signed on at the door: the origin when it is SD and the destination
    /// is not; the destination otherwise.
    /// </summary>
    public static RateEndpoint? DoorEnd(Rate rate)
    {
        // Only the SD/CY shape puts the door at the origin. CY/SD, CY/CY and SD/SD all answer with
        // the destination.
        if (EndKind(rate.Origin) == "SD" && EndKind(rate.Destination) != "SD")
        { return rate.Origin; }

        return rate.Destination;
    }

    /// <summary>
    /// The end that is not the <see cref="DoorEnd"/>: the origin unless the origin is the door.
    /// </summary>
    public static RateEndpoint? OtherEnd(Rate rate)
    {
        // When the door is the origin this gives the destination; in every other case it gives the
        // origin.
        return DoorEnd(rate) != rate.Origin ? rate.Origin : rate.Destination;
    }

    public static string Status(Rate rate, IEnumerable<Rate> others)
    {
        ArgumentNullException.ThrowIfNull(rate);

        // Until both ends are complete the rate is still a draft.
        if (rate.Origin is not { Complete: true } || rate.Destination is not { Complete: true })
        { return "Draft"; }

        // The door-to-door check runs only once both ends are complete, matching the order Refusal
        // uses.
        if (IsDoorToDoor(rate))
        { return "Blocked"; }

        if (DuplicateOf(rate, others) is not null)
        { return "Duplicate"; }

        // A kept rate shows its service with spaces around the slash, e.g. "CY / SD".
        return $"{EndKind(rate.Origin)} / {EndKind(rate.Destination)}";
    }

    private static bool IsDoorToDoor(Rate rate) =>
        EndKind(rate.Origin) == "SD" && EndKind(rate.Destination) == "SD";

    /// <summary>
    /// Another rate that prices this route on this tariff for this charge, for dates that meet.
    /// </summary>
    public static Rate? DuplicateOf(Rate rate, IEnumerable<Rate> others)
    {
        // Incomplete ends cannot price anything, so they cannot duplicate anything either.
        if (rate.Origin is not { } origin || rate.Destination is not { } destination)
        { return null; }

        // A rate whose reference matches the trimmed reference of this one is skipped, so editing
        // a saved rate never clashes with itself. The tariff must match exactly, but charge codes
        // match regardless of case. Ends are compared by Key, and dates must meet.
        return others.FirstOrDefault(r =>
            !string.Equals(r.Id, rate.Id.Trim(), StringComparison.Ordinal) &&
            string.Equals(r.TariffId, rate.TariffId, StringComparison.Ordinal) &&
            string.Equals(r.ChargeCode, rate.ChargeCode, StringComparison.OrdinalIgnoreCase) &&
            r.Origin?.Key == origin.Key &&
            r.Destination?.Key == destination.Key &&
            DatesOverlap(r, rate));
    }

    /// <summary>
    /// Whether two rates share a day. A missing start or end leaves that side open.
    /// </summary>
    public static bool DatesOverlap(Rate a, Rate b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        var aFrom = a.From ?? DateOnly.MinValue;
        var aTo = a.To ?? DateOnly.MaxValue;
        var bFrom = b.From ?? DateOnly.MinValue;
        var bTo = b.To ?? DateOnly.MaxValue;

        // Both ends are inclusive, so a rate ending on a day and another starting that same day do
        // overlap. An open side is widened to the DateOnly limits, which makes two fully open
        // rates always overlap.
        return aFrom <= bTo && bFrom <= aTo;
    }

    /// <summary>One basis per rate; null when the price carries what its basis needs.</summary>
    public static string? PriceRefusal(RatePrice price)
    {
        // Only the basis the rate names is checked. A zero or negative amount counts as missing,
        // and a scale needs at least one positive amount.
        return price.Basis switch
        {
            PriceBasis.Flat when price.Flat is not > 0 => FlatNeedsPrice,
            PriceBasis.PerMile when price.PerMile is not > 0 => PerMileNeedsRate,
            PriceBasis.ContainerScale when !price.ScaleList.Any(s => s.Amount > 0) => ScaleNeedsPrice,
            _ => null,
        };
    }

    /// <summary>Null when the rate can be kept; otherwise the reason as a clerk would be told.</summary>
    public static string? Refusal(
        Rate rate, IReadOnlyList<Rate> others, IReadOnlyCollection<Tariff> knownTariffs,
        Func<RateEndpoint, string> label)
    {
        ArgumentNullException.ThrowIfNull(rate);

        // The checks run in a fixed order and the first failure is the only reason reported. The
        // ends are confirmed complete before the duplicate check, so both ends are non-null by the
        // time label is called.
        if (rate.Id.Trim().Length == 0)
        { return IdRequired; }

        if (rate.TariffId.Trim().Length == 0)
        { return TariffRequired; }

        // Tariff ids are compared exactly and untrimmed, so a tariff id with padding is reported
        // as unknown.
        if (knownTariffs.All(t => t.Id != rate.TariffId))
        { return TariffUnknown; }

        if (rate.ChargeCode.Trim().Length == 0)
        { return ChargeRequired; }

        if (rate.Origin is not { Complete: true } || rate.Destination is not { Complete: true })
        { return EndsRequired; }

        if (IsDoorToDoor(rate))
        { return NotPortDrayage; }

        // A range that starts and ends on the same day is allowed. An open start or end is never
        // backwards.
        if (rate.From is { } from && rate.To is { } to && to < from)
        { return RangeBackwards; }

        if (DuplicateOf(rate, others) is { } clash)
        {
            return string.Format(
                CultureInfo.InvariantCulture, Duplicate,
                clash.Id, label(rate.Origin), label(rate.Destination), rate.TariffId, From(clash));
        }

        // The price is checked last, so a rate with a bad route is never told about its price.
        return PriceRefusal(rate.Price);
    }

    /// <summary>
    /// Everything a person picks from to fill a rate in, read once. The charge directory is
    /// optional — a host with no Charge Codes screen (S-8) simply has nothing to offer.
    /// </summary>
    public async Task<RateChoices> ChoicesAsync(CancellationToken ct = default)
    {
        // If accounting is not composed, the choices still load, just with no charges to pick.
        IReadOnlyList<ChargeCodeSummary> charges = Array.Empty<ChargeCodeSummary>();
        if (_chargeCodes is not null)
        {
            try { charges = await _chargeCodes.LiveAsync(ct).ConfigureAwait(false); }
            catch (AccountingNotComposedException) { charges = Array.Empty<ChargeCodeSummary>(); }
        }

        var tariffList = await _tariffs.ListAsync(ct).ConfigureAwait(false);
        var charges_ = charges;
        var places = _places is null ? Array.Empty<Place>() : await _places.ListAsync(ct).ConfigureAwait(false);
        var terminals = _terminals is null ? Array.Empty<Terminal>() : await _terminals.ListAsync(ct).ConfigureAwait(false);
        var zones = _zones is null ? Array.Empty<Zone>() : await _zones.ListAsync(ct).ConfigureAwait(false);
        return new RateChoices(tariffList, charges_, places, terminals, zones);
    }

    /// <summary>
    /// Gives the stored rates as they are, with no labels or tariff joined to them.
    /// </summary>
    public Task<IReadOnlyList<Rate>> AllAsync(CancellationToken ct = default) => _rates.ListAsync(ct);

    /// <summary>
    /// Every rate flattened to what a table shows — its tariff, end names, return and the
    /// tariff's party — read once. No amount is computed here — an amount priced on every
    /// sort is priced wrong on every sort.
    /// </summary>
    public async Task<IReadOnlyList<RateRow>> ListAsync(CancellationToken ct = default)
    {
        var all = await _rates.ListAsync(ct).ConfigureAwait(false);
        var tariffList = await _tariffs.ListAsync(ct).ConfigureAwait(false);
        // ToDictionary throws if two tariffs share an id.
        var books = tariffList.ToDictionary(t => t.Id, StringComparer.Ordinal);
        var label = await LabelsAsync(ct).ConfigureAwait(false);
        var names = await PartyNamesAsync(books.Values, ct).ConfigureAwait(false);

        var rows = new List<RateRow>();
        rows.AddRange(all.Select(r =>
        {
            // A rate whose tariff is missing still gets a row, with no book and an empty party
            // name.
            var book = books.GetValueOrDefault(r.TariffId);
            return new RateRow(
                r, book,
                r.Origin is { } o ? label(o) : "—", r.Destination is { } d ? label(d) : "—",
                ReturnLabel(r, label),
                book?.PartyOrganizationId is { Length: > 0 } partyId
                    ? names.GetValueOrDefault(partyId, "") : "");
        }));
        return rows;
    }

    /// <summary>
    /// What a rate's return, if it has one, is called: its own origin, or a named port or
    /// terminal. "" when the line names none.
    /// </summary>
    public static string ReturnLabel(Rate rate, Func<RateEndpoint, string> label) =>
        rate.Return?.Type switch
        {
            RateReturnType.SameAsOrigin when rate.Origin is { } origin => label(origin),
            RateReturnType.Terminal when rate.Return!.Ref.Length > 0
                => label(new RateEndpoint(RateEndpointType.Terminal, rate.Return.Ref, "")),
            RateReturnType.Port when rate.Return!.Ref.Length > 0
                => label(new RateEndpoint(RateEndpointType.Port, rate.Return.Ref, "")),
            _ => "",
        };

    /// <summary>Every tariff there is, of both directions. Nothing is stubbed: no tariffs until a person makes one — RATES-PLAN item 6.</summary>
    public Task<IReadOnlyList<Tariff>> TariffsAsync(CancellationToken ct = default) => _tariffs.ListAsync(ct);

    /// <summary>
    /// Keeps the rate only when <see cref="Refusal"/> passes and its reference is free.
    /// </summary>
    public async Task<RateSaved> SaveAsync(Rate rate, bool create, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rate);

        // Stamped with the moment it is saved: a person changed it at that instant.
        var stored = rate with
        {
            Id = rate.Id.Trim(),
            ChargeCode = rate.ChargeCode.Trim(),
            ChangedAt = (_clock ?? TimeProvider.System).GetUtcNow(),
        };

        var others = await _rates.ListAsync(ct).ConfigureAwait(false);
        var known = await _tariffs.ListAsync(ct).ConfigureAwait(false);
        var label = await LabelsAsync(ct).ConfigureAwait(false);
        // Refusal is always handed the full list of rates and tariffs read just now.
        if (Refusal(stored, others, known.ToArray(), label) is { } reason)
        { return new RateSaved(null, reason); }

        // This only catches a taken reference already in the list read above. A save racing it in
        // between is caught by the store's own exception below.
        if (create && others.Any(r => r.Id == stored.Id))
        { return new RateSaved(null, IdTaken); }

        try { await _rates.SaveAsync(stored, create, ct).ConfigureAwait(false); }
        catch (RateIdTakenException)
        { return new RateSaved(null, IdTaken); }

        return new RateSaved(stored, null);
    }

    /// <summary>Removes a rate by its reference.</summary>
    public Task DeleteAsync(string id, CancellationToken ct = default)
    {
        // Null, empty or blank references are rejected here before the store is called.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return _rates.DeleteAsync(id, ct);
    }

    /// <summary>
    /// A function from an endpoint to the name a clerk reads, built from one read of the
    /// terminal, zone and place lists.
    /// </summary>
    public async Task<Func<RateEndpoint, string>> LabelsAsync(CancellationToken ct = default)
    {
        // Each of these lists throws on a repeated key when turned into a dictionary. A missing
        // store gives an empty map instead.
        var terminalNames = (_terminals is null
            ? Array.Empty<Terminal>()
            : await _terminals.ListAsync(ct).ConfigureAwait(false))
            .ToDictionary(t => t.Id, t => t.Name, StringComparer.Ordinal);
        var zoneNames = (_zones is null
            ? Array.Empty<Zone>()
            : await _zones.ListAsync(ct).ConfigureAwait(false))
            .ToDictionary(z => z.Id, z => z.Name, StringComparer.Ordinal);
        var placeNames = (_places is null
            ? Array.Empty<Place>()
            : await _places.ListAsync(ct).ConfigureAwait(false))
            .ToDictionary(p => p.Locode, p => p.Name, StringComparer.Ordinal);

        // A reference with no known name is shown as the reference itself, so a label is never
        // empty just because a lookup missed.
        return end => end.Type switch
        {
            RateEndpointType.Port => placeNames.GetValueOrDefault(end.Ref, end.Ref),
            RateEndpointType.Terminal => terminalNames.GetValueOrDefault(end.Ref, end.Ref),
            RateEndpointType.Zone => zoneNames.GetValueOrDefault(end.Ref, end.Ref),
            // State is the refinement a named city carries; the ref alone is ambiguous.
            RateEndpointType.City => end.State.Length > 0 ? $"{end.Ref}, {end.State}" : end.Ref,
            _ => end.Ref,
        };
    }

    /// <summary>
    /// The two tariff books a fresh tenant opens with, one per direction, with no party named.
    /// A convention the software needs to function, not a default the operator chose — the
    /// distinction RATES-PLAN item 6 draws.
    /// </summary>
    public static IReadOnlyList<Tariff> StandardTariffs { get; } =
    [
        new("T-0001", TariffDirection.Income, null, "",
            "Standard income — what the tenant charges when no customer tariff names the move."),
        // The numbering runs across both directions, not within one.
        new("T-0002", TariffDirection.Cost, null, "",
            "Standard cost — what the tenant pays when no vendor tariff names the move."),
    ];
}

/// <summary>
/// Return dates for containers, read from the free time a line gives at a terminal.
/// </summary>
public static partial class ReturnDates
{
    /// <summary>
    /// The whole number in free time written as <c>5</c>, <c>5 days</c>, <c>5 DAY</c>, or
    /// <c>5 free days</c>. Null for any other text, such as "as incurred".
    /// </summary>
    public static int? FreeDays(string? freeTime)
    {
        // Null free time is matched as empty text, which fails the pattern and yields null.
        var match = LeadingNumber().Match(freeTime ?? "");
        // A digit run too long for an int fails TryParse and yields null rather than throwing.
        return match.Success && int.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out var days)
            ? days
            : null;
    }

    /// <summary>
    /// A box's own <see cref="Container.ReturnBy"/> when it has one; otherwise its
    /// <see cref="Container.OutGatedOn"/> plus the free time its line gives at its terminal,
    /// in calendar days. <c>null</c> for a box that has not gated out, and for one whose
    /// terminal carries free time in no form anyone can read.
    /// Holidays and weekends are not spared (S-16).
    /// </summary>
    public static DateOnly? ReturnBy(Container box, IEnumerable<LineTerminal> links)
    {
        // A scheduled return date on the box always wins over one worked out from free time.
        if (box.ReturnBy is { } scheduled)
        { return scheduled; }

        if (box.OutGatedOn is not { } gated)
        { return null; }

        // The first link with both the box's line and its terminal is used; any later match is
        // ignored.
        var rate = links.FirstOrDefault(l =>
            l.LineOrganizationId == box.SteamshipLineOrganizationId && l.TerminalId == box.TerminalId);
        // Counted in calendar days. A box out-gated on the 3rd with "5 days" free is due back on
        // the 8th. With no link, or free time that cannot be read, there is no date.
        return FreeDays(rate?.FreeTime) is { } days ? gated.AddDays(days) : null;
    }

    /// <summary>
    /// The same box with <see cref="Container.ReturnBy"/> derived when there is none, against
    /// <paramref name="today"/>. Every list that counts "days late" reads the date this way, so
    /// two lists can never disagree about one box.
    /// </summary>
    public static Container AsOf(Container box, IEnumerable<LineTerminal> links, DateOnly today) =>
        box.AsOf(today, ReturnBy(box, links));

    /// <summary>
    /// Anchored at both ends, so the whole text must be a number with an optional "free" and "day"
    /// or "days" after it. "5 free days" gives 5, while "5 days then per diem" or "as incurred"
    /// gives no match.
    /// </summary>
    [GeneratedRegex(@"^\s*(\d+)\s*(free\s+)?(days?)?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex LeadingNumber();
}
