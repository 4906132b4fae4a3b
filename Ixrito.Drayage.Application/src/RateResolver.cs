using System.Globalization;

namespace Ixrito.Drayage.Application;

/// <summary>
/// From everything priced — every tariff, its rates, the zone geography, each rate's
/// origin–destination markets — to THE rate that prices the move: one
/// <see cref="ITariffStore.ListAsync"/> and one <see cref="IRateStore.ListAsync"/>, the whole lot.
///
/// Eligible rates are ranked first and priced second: a rate whose price the move does not
/// settle is passed over, and only when no eligible rate prices the move is the first one's
/// reason given as the refusal.
/// </summary>
public sealed class RateResolver
{
    public const string NoRate = "No rate prices {0} → {1} for {2} on {3}.";
    public const string NotPricedFor = "Rate {0} has no price for {1}.";
    public const string NoMiles = "Rate {0} prices per mile, and this move has no miles.";

    /// <summary>The standard income tariff's fixed id — the book every move falls back on.</summary>
    public const string StandardIncome = "T-0001";

    private readonly IRateStore _rates;
    private readonly ITariffStore _tariffs;

    private IZoneStore? _zones;

    public RateResolver(IRateStore rates, ITariffStore tariffs, IZoneStore? zones = null)
    {
        _rates = rates ?? throw new ArgumentNullException(nameof(rates));
        _tariffs = tariffs ?? throw new ArgumentNullException(nameof(tariffs));
        _zones = zones;
    }

    public async Task<RateResolved> ResolveAsync(
        RateQuery query, Func<RatePlace, string>? label = null, string? customerName = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        var origin = await WithZonesAsync(query.Origin, query.Date, ct).ConfigureAwait(false);
        var destination = await WithZonesAsync(query.Destination, query.Date, ct).ConfigureAwait(false);

        var all = await _rates.ListAsync(ct).ConfigureAwait(false);
        var books = await _tariffs.ListAsync(ct).ConfigureAwait(false);

        // Every eligible rate, tagged with its tier — the customer's book first, else the standard one.
        var eligible = Tiers(books, query.CustomerOrganizationId)
            .SelectMany((tier, rank) => all
                .Where(r =>
                    tier.Contains(r.TariffId) &&
                    string.Equals(r.ChargeCode.Trim(), query.ChargeCode.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    Covers(r, query.Date) &&
                    r.Origin is { } o && origin.Matches(o) &&
                    r.Destination is { } d && destination.Matches(d))
                .Select(r => (Rate: r, Tier: rank)))
            .DistinctBy(r => r.Rate.Id)
            .OrderBy(r => r.Tier)
            .ThenBy(r => RateService.Rank(r.Rate) ?? int.MaxValue)
            .ThenBy(r => RateService.Rank(RateService.OtherEnd(r.Rate)) ?? int.MaxValue)
            .ThenByDescending(r => r.Rate.From ?? DateOnly.MinValue)
            .ThenBy(r => r.Rate.Id, StringComparer.Ordinal)
            .Select(r => r.Rate)
            .ToList();

        // Refusal text names places through the caller's label when given. Otherwise the first
        // non-blank of site, terminal, port, zone, city and postal code is used.
        Func<RatePlace, string> name = label ?? Id;

        if (eligible.Count == 0)
            return RateResolved.Refused(string.Format(CultureInfo.InvariantCulture, NoRate,
                name(query.Origin), name(query.Destination),
                customerName ?? query.CustomerOrganizationId ?? "the tenant",
                query.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

        var priced = eligible
            .Select(r => new { Rate = r, Price = Price(r, query) })
            .Where(p => p.Price is > 0)
            .Select(p => new RateResolution(
                p.Rate.Id,
                p.Rate.TariffId,
                RateService.Rank(p.Rate) ?? int.MaxValue,
                RateService.DoorEnd(p.Rate),
                p.Rate.Price.Basis,
                p.Price!.Value))
            .ToArray();

        // Exactly one priced rate resolves outright; several priced rates go to Pick in ranked
        // order, so Pick sees the best candidate first. When none prices, the refusal explains why
        // the top-ranked eligible rate failed, not the others.
        return priced is { Length: 1 } one
            ? RateResolved.Of(one[0])
            : priced.Length == 0
                ? RateResolved.Refused(PriceRefusal(eligible[0], query))
                : RateResolved.Pick(priced);
    }

    /// <summary>
    /// The books in the order the move is priced from, each a set of tariff ids: the customer's
    /// own income tariffs first, where it has any, and the standard income tariff always.
    /// </summary>
    internal static IEnumerable<HashSet<string>> Tiers(IReadOnlyList<Tariff> books, string? customer)
    {
        if (!string.IsNullOrWhiteSpace(customer))
        {
            var tenant = books
                .Where(t => t.Direction == TariffDirection.Income && t.PartyOrganizationId == customer)
                .Select(t => t.Id)
                .ToHashSet(StringComparer.Ordinal);
            // A customer with no income tariffs of its own adds no tier, so its moves rank
            // straight against the standard book.
            if (tenant.Count > 0) yield return tenant;
        }

        // The standard tariff is always the last tier, so it only wins when the customer's books
        // hold no eligible rate.
        yield return new HashSet<string> { StandardIncome };
    }

    // ─── Geography, then the market ────────────────────────────────────

    /// <summary>
    /// The place with the zones its postal code belongs to on the day, read from the zone store
    /// when the place names no zone of its own — every zone whose membership is open on that date,
    /// in id order. Where none is found, or there is nothing to look up, the place stands as it is.
    /// </summary>
    private async Task<RatePlace> WithZonesAsync(RatePlace place, DateOnly date, CancellationToken ct)
    {
        // A place that already names a zone keeps it, and a blank postal code has nothing to look
        // up. With no zone store the place is matched as supplied.
        if (_zones is null || place.ZoneId.Trim().Length > 0 || place.PostalCode.Trim().Length == 0) return place;

        var code = place.PostalCode.Trim();
        var held = await _zones.MembershipsAsync(ct).ConfigureAwait(false);
        var zones = held
            .Where(m => m.PostalCode == code && m.ValidFrom <= date && (m.ValidTo is null || date < m.ValidTo))
            .Select(m => m.ZoneId)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();

        return zones.Count == 0 ? place : place with { Zones = zones };
    }

    /// <summary>
    /// In force on the day the move is made. From and To inclusive — a rate's To is the last day
    /// it answers for — and an open end stands for "always".
    /// </summary>
    public static bool Covers(Rate rate, DateOnly date) =>
        (rate.From is not { } from || from <= date) && (rate.To is not { } to || date <= to);

    /// <summary>
    /// The dollars it carries, or nothing where what the move supplies does not settle its price —
    /// a scale price asked of an equipment the scale does not carry, a per-mile price on a move
    /// with no miles. Never a guess: an unpriced rate is passed over, not priced at zero.
    /// </summary>
    public static decimal? Price(Rate rate, RateQuery query)
    {
        ArgumentNullException.ThrowIfNull(rate);
        ArgumentNullException.ThrowIfNull(query);

        var p = rate.Price;
        return p.Basis switch
        {
            PriceBasis.Flat => p.Flat,
            PriceBasis.ContainerScale => p.ScaleList
                .FirstOrDefault(s => string.Equals(s.Equipment.Trim(), query.Equipment.Trim(), StringComparison.OrdinalIgnoreCase)
                    && s.Amount > 0)?.Amount,
            PriceBasis.PerMile when p.PerMile is { } rate2 && query.Miles is { } miles
                => Math.Max(rate2 * miles, p.Minimum ?? 0),
            _ => null,
        };
    }

    private static string PriceRefusal(Rate rate, RateQuery query) => rate.Price.Basis switch
    {
        PriceBasis.ContainerScale => string.Format(CultureInfo.InvariantCulture, NotPricedFor, rate.Id,
            query.Equipment.Trim().Length > 0 ? query.Equipment.Trim() : "this equipment"),
        PriceBasis.PerMile => string.Format(CultureInfo.InvariantCulture, NoMiles, rate.Id),
        _ => "A flat rate needs its price.",
    };

    /// <summary>Whatever the place is called — the yard or terminal first, a zone, else the door itself.</summary>
    private static string Id(RatePlace p) =>
        new[] { p.SiteId, p.TerminalId, p.PortLocode, p.ZoneId,
                p.City.Length > 0 ? $"{p.City}, {p.State}" : "", p.PostalCode }
            .FirstOrDefault(s => s.Trim().Length > 0) ?? "—";
}
