
/*
 * Stores service-area rules and turns them into the set of cities currently served. Listing
 * resolves every non-exclusion rule to cities through the city reference source, tags each city
 * with the reasons of the rules that drew it, then applies exclusions. Preview reuses that listing
 * to count what a candidate rule would change, while adding checks a rule with Refuse and stamps
 * its time before saving. Radius rules resolve against anchors built from chosen ports and from
 * terminals. Every collaborator is optional, and a missing store or missing reference data comes
 * back as a message string rather than an exception.
 */
namespace Ixrito.Drayage.Application;

/// <summary>
/// Each constructor argument may be null; the members below report that case through CanStore,
/// CanResolve or a message constant instead of failing.
/// </summary>
public sealed class ServiceAreaService(
    IServiceAreaRuleStore? rules = null,
    IServiceAreaCities? cities = null,
    IPlaceStore? places = null,
    ILocodeDirectory? locodes = null,
    ITerminalStore? terminals = null,
    ICityLocations? cityLocations = null,
    TimeProvider? clock = null)
{
    public const string NoStore =
        "No service area: this install composes no customer database, so rules cannot be stored.";

    public const string NoReference =
        "No city data: this install composes no reference database, so a rule cannot be resolved to cities.";

    public const string NoRules = "No service area yet — add a market to start.";
    public const string MilesRequired = "Miles must be a whole number above 0.";
    public const string AnchorRequired = "Pick a port or terminal and a distance.";
    public const string MarketRequired = "Pick a market.";
    public const string CountyRequired = "Pick a county.";
    public const string CityRequired = "Pick a city.";

    public bool CanStore => rules is not null;
    public bool CanResolve => cities is not null;
    public IServiceAreaCities? Cities => cities;

    public async Task<ServiceAreaListing> ListAsync(CancellationToken ct = default)
    {
        if (rules is null)
            return ServiceAreaListing.Empty(NoStore);

        // Stored rules are still returned when there is no reference data, so they can be shown
        // even though none can be resolved; that check comes before the empty check, so zero rules
        // without reference data reports NoReference.
        var stored = await rules.ListAsync(ct).ConfigureAwait(false);
        if (cities is null)
            return new ServiceAreaListing(stored, [], [], NoReference);
        if (stored.Count == 0)
            return ServiceAreaListing.Empty(NoRules);

        // Keyed by PlaceGeoid, so a city drawn by several rules appears once with all their
        // reasons in stored order; a market rule and a radius rule that both cover one town give
        // one entry with two reasons.
        var inside = new Dictionary<string, (ServiceAreaCity City, List<string> Reasons)>(StringComparer.Ordinal);
        foreach (var rule in stored.Where(r => r.Kind != ServiceAreaRuleKind.Exclude))
        {
            var resolved = await ResolveAsync(rule, ct).ConfigureAwait(false);
            foreach (var city in resolved)
            {
                // The tuple is copied into entry, but its list is shared with the dictionary
                // value, so the Add below updates the stored entry.
                if (!inside.TryGetValue(city.PlaceGeoid, out var entry))
                    inside[city.PlaceGeoid] = entry = (city, []);
                entry.Reasons.Add(rule.Reason);
            }
        }

        var excluded = new List<ServiceAreaCity>();
        var would = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        // Exclusions run only after every inclusion has been gathered, so an exclusion wins
        // wherever it sits in the stored order. Its key is compared with PlaceGeoid.
        foreach (var exclusion in stored.Where(r => r.Kind == ServiceAreaRuleKind.Exclude))
        {
            if (inside.Remove(exclusion.Key, out var removed))
            {
                excluded.Add(removed.City);
                // Keeps the reasons that would have included the excluded city, so a caller can
                // show what the exclusion overrides.
                would[removed.City.PlaceGeoid] = removed.Reasons;
            }
            else
            {
                // An exclusion can also point outside every rule — it is still
                // listed, so the decision stays visible even where nothing drew it.
                excluded.AddRange(await cities.FindAsync([exclusion.Key], ct).ConfigureAwait(false));
            }
        }

        // Members are ordered by state, then by name, both compared ordinally and so
        // case-sensitively.
        var members = inside.Values
            .OrderBy(e => e.City.State, StringComparer.Ordinal)
            .ThenBy(e => e.City.Name, StringComparer.Ordinal)
            .Select(e => new ServiceAreaMember(e.City, e.Reasons))
            .ToList();
        return new ServiceAreaListing(stored, members, excluded, null, would);
    }

    public async Task<ServiceAreaPreview> PreviewAsync(
        ServiceAreaRule rule,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Validation runs before the reference check, so a malformed rule reports its own message
        // even on an install with no city data.
        var refused = Refuse(rule);
        if (refused is not null)
            return new ServiceAreaPreview(0, 0, 0, refused);
        if (cities is null)
            return new ServiceAreaPreview(0, 0, 0, NoReference);

        // Each preview rebuilds the full listing, which resolves every stored rule again.
        var now = await ListAsync(ct).ConfigureAwait(false);
        var insideNow = now.Cities.Select(m => m.City.PlaceGeoid).ToHashSet(StringComparer.Ordinal);
        var excludedNow = now.Excluded.Select(c => c.PlaceGeoid).ToHashSet(StringComparer.Ordinal);

        if (rule.Kind == ServiceAreaRuleKind.Exclude)
            // Would the listing drop this city? Only one already inside it.
            return new ServiceAreaPreview(0, insideNow.Contains(rule.Key) ? 1 : 0, 0);

        var matched = await ResolveAsync(rule, ct).ConfigureAwait(false);
        // A city already excluded is not counted as added, since the stored exclusion would remove
        // it again. If a rule matches 5 cities, 2 already inside and 1 excluded, the preview is 2
        // added, 2 already and 1 excluded.
        var added = matched.Count(c => !insideNow.Contains(c.PlaceGeoid) && !excludedNow.Contains(c.PlaceGeoid));
        var already = matched.Count(c => insideNow.Contains(c.PlaceGeoid));
        var excludedMatched = matched.Count(c => excludedNow.Contains(c.PlaceGeoid));
        return new ServiceAreaPreview(added, already, excludedMatched);
    }

    public async Task<string?> AddAsync(ServiceAreaRule rule, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rule);
        if (rules is null)
            return NoStore;
        var refused = Refuse(rule);
        if (refused is not null)
            return refused;

        // A time the caller supplied is kept; otherwise the injected clock is read, falling back
        // to the system clock, in UTC.
        var stamped = rule with { AddedAt = rule.AddedAt ?? (clock ?? TimeProvider.System).GetUtcNow() };
        await rules.SaveAsync(stamped, ct).ConfigureAwait(false);
        // A null result means the rule was saved; any string is a message for the user.
        return null;
    }

    // A whole town, from its already-loaded label.
    public Task<string?> AddCityAsync(ServiceAreaCity city, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(city);
        return AddAsync(new ServiceAreaRule(ServiceAreaRuleKind.City, city.PlaceGeoid, city.Label), ct);
    }

    public Task<string?> ExcludeCityAsync(ServiceAreaCity city, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(city);
        // The exclusion key is the city's PlaceGeoid, which is the key ListAsync removes from its
        // inside set.
        return AddAsync(new ServiceAreaRule(ServiceAreaRuleKind.Exclude, city.PlaceGeoid, city.Label), ct);
    }

    public async Task<string?> RemoveAsync(string ruleId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ruleId);
        if (rules is null)
            return NoStore;
        // Only a non-blank id is required here; whatever the store does with an unknown id is left
        // to it.
        await rules.RemoveAsync(ruleId, ct).ConfigureAwait(false);
        return null;
    }

    // Chosen ports first, then terminals; every terminal is an anchor.
    public async Task<IReadOnlyList<ServiceAreaAnchor>> AnchorsAsync(CancellationToken ct = default)
    {
        var anchors = new List<ServiceAreaAnchor>();
        if (places is not null)
        {
            var chosen = await places.ListAsync(ct).ConfigureAwait(false);
            var pending = new List<Place>();
            foreach (var place in chosen)
            {
                // Each chosen port is looked up in the directory separately, in list order.
                var entry = locodes is null
                    ? null
                    : await locodes.FindAsync(place.Locode, ct).ConfigureAwait(false);
                if (entry?.Latitude is { } lat && entry.Longitude is { } lng)
                {
                    // A directory entry with coordinates places the port directly.
                    anchors.Add(new ServiceAreaAnchor(
                        "port", place.Locode, place.ComposedLabel, lat, lng));
                    continue;
                }
                pending.Add(place);
            }

            // One lookup for every port the directory could not place; a port
            // found nowhere stays an anchor without coordinates.
            var located = pending.Count is 0 || cityLocations is null
                ? new Dictionary<string, CityLocation>(StringComparer.OrdinalIgnoreCase)
                : await cityLocations.LocateByLocodeAsync([.. pending.Select(p => p.Locode)], ct)
                    .ConfigureAwait(false);
            foreach (var place in pending)
                anchors.Add(located.TryGetValue(place.Locode, out var at)
                    ? new ServiceAreaAnchor(
                        "port", place.Locode, place.ComposedLabel, at.Latitude, at.Longitude)
                    : new ServiceAreaAnchor(
                        "port", place.Locode, place.ComposedLabel, null, null));
        }

        // Terminal coordinates are passed through as the store gives them.
        if (terminals is not null)
            foreach (var terminal in await terminals.ListAsync(ct).ConfigureAwait(false))
                anchors.Add(new ServiceAreaAnchor(
                    "terminal",
                    terminal.Id,
                    terminal.Name,
                    terminal.Latitude,
                    terminal.Longitude));
        return anchors;
    }

    public async Task<IReadOnlyList<ServiceAreaCity>> ResolveAsync(
        ServiceAreaRule rule,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rule);
        if (cities is null)
            return [];
        switch (rule.Kind)
        {
            case ServiceAreaRuleKind.Market:
                return await cities.InMarketAsync(rule.Key, ct).ConfigureAwait(false);
            case ServiceAreaRuleKind.County:
                return await cities.InCountyAsync(rule.Key, ct).ConfigureAwait(false);
            case ServiceAreaRuleKind.City:
            case ServiceAreaRuleKind.Exclude:
                return await cities.FindAsync([rule.Key], ct).ConfigureAwait(false);
            case ServiceAreaRuleKind.Radius:
                // Anchors are rebuilt for every radius rule resolved, so each one reads the place,
                // directory and terminal stores again.
                var anchors = await AnchorsAsync(ct).ConfigureAwait(false);
                // The kind must match exactly while the id is compared ignoring case, so a port
                // and a terminal sharing an id are kept apart.
                var anchor = anchors.FirstOrDefault(a =>
                    a.Kind == rule.AnchorKind
                    && string.Equals(a.Id, rule.Anchor, StringComparison.OrdinalIgnoreCase));
                // An anchor that is missing, unplaced or lacks coordinates, or a rule without
                // miles, resolves to no cities rather than an error.
                if (anchor is not { IsPlaced: true, Latitude: { } lat, Longitude: { } lng } || rule.Miles is not { } miles)
                    return [];
                return await cities.WithinAsync(lat, lng, miles, ct).ConfigureAwait(false);
            default:
                return [];
        }
    }

    /// <summary>
    /// Returns the message for the first failing check, or null when the rule is acceptable. For a
    /// radius rule the anchor check comes before the miles check, so a rule missing both reports
    /// AnchorRequired; zero or negative miles gives MilesRequired.
    /// </summary>
    public static string? Refuse(ServiceAreaRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        return rule.Kind switch
        {
            ServiceAreaRuleKind.Market when rule.Key.Length == 0 => MarketRequired,
            ServiceAreaRuleKind.County when rule.Key.Length == 0 => CountyRequired,
            ServiceAreaRuleKind.Radius when rule.Anchor.Length == 0 || rule.AnchorKind.Length == 0
                => AnchorRequired,
            ServiceAreaRuleKind.Radius when rule.Miles is not { } m || m <= 0 => MilesRequired,
            ServiceAreaRuleKind.City or ServiceAreaRuleKind.Exclude when rule.Key.Length == 0
                => CityRequired,
            _ => null,
        };
    }

    // A radius rule's key carries its anchor and distance, so widening the ring
    // is a new rule rather than an edit of the one that drew it.
    public static ServiceAreaRule RadiusRule(ServiceAreaAnchor anchor, int miles)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        // The key joins anchor id and miles, so an anchor with id abc at 25 miles gives the key
        // abc:25 and the same anchor at 30 miles gives a different rule.
        return new ServiceAreaRule(
            ServiceAreaRuleKind.Radius,
            Key: $"{anchor.Id}:{miles}",
            Label: anchor.Label,
            Miles: miles,
            Anchor: anchor.Id,
            AnchorKind: anchor.Kind);
    }

    // Great-circle distance between two points, in miles.
    public static double MilesBetween(double lat1, double lng1, double lat2, double lng2)
    {
        // Mean Earth radius in miles, used with the haversine formula below.
        const double earthMiles = 3958.7613;
        static double Radians(double degrees) => degrees * Math.PI / 180d;

        var dLat = Radians(lat2 - lat1);
        var dLng = Radians(lng2 - lng1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(Radians(lat1)) * Math.Cos(Radians(lat2))
                * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        // Math.Min clamps rounding that could push the root just above 1, which would make Asin
        // return NaN. Identical points give 0; points one degree of latitude apart give about
        // 69.09 miles.
        return earthMiles * 2 * Math.Asin(Math.Min(1d, Math.Sqrt(a)));
    }
}
