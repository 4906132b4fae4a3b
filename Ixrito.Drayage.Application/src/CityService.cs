namespace Ixrito.Drayage.Application;

/// <summary>
/// The cities the service area brings in, each with its ZIP codes, and the ability to
/// drop one — from this view or from the whole area.
/// </summary>
public sealed class CityService
{
    public const string NoArea = "No service area: this host composes none, so there is no city to list.";

    private readonly ServiceAreaService? area;
    private readonly IPostalCodeDirectory? directory;
    private readonly ZoneService? zones;

    public CityService(ServiceAreaService? area, IPostalCodeDirectory? directory = null,
        ZoneService? zones = null)
    {
        this.area = area;
        this.directory = directory;
        this.zones = zones;
    }

    public const string NoRules = "No service area yet — add a market to start.";

    public async Task<CityListing> ListAsync(CancellationToken ct = default)
    {
        if (area is null)
        {
            return CityListing.Empty(NoArea);
        }

        ServiceAreaListing listing = await area.ListAsync(ct).ConfigureAwait(false);
        if (listing.Note is { } note)
        {
            // With a note there are no cities to show, but the rule count is kept so the view can
            // tell an empty area from a missing one.
            return CityListing.Empty(note) with { Rules = listing.Rules.Count };
        }

        // Excluded cities stay in the listing marked dropped, with the rules that would bring them
        // back as their reasons, so they can be included again.
        var all = listing.Cities.Select(m => (city: m.City, why: m.Reasons, dropped: false))
            .Concat(listing.Excluded.Select(c => (city: c, why: listing.WouldBringIn(c.PlaceGeoid),
                dropped: true)))
            .ToList();

        (IReadOnlyDictionary<string, IReadOnlyList<string>> codes, string edition) =
            await CodesAsync(all.Select(x => x.city.State), ct).ConfigureAwait(false);
        IReadOnlyDictionary<string, string> held = await HeldByAsync(ct).ConfigureAwait(false);

        return new CityListing(all.Select(x =>
        {
            (ServiceAreaCity city, IReadOnlyList<string> why, bool dropped) = x;
            // A city whose place GEOID no directory read returned gets an empty code list rather
            // than failing; a code no zone holds carries a null zone.
            IReadOnlyList<CityCode> cityCodes = [.. codes.GetValueOrDefault(x.city.PlaceGeoid, Array.Empty<string>())
                .Select(code => new CityCode(code, held.GetValueOrDefault(code)))];
            return new CityView(city, why, dropped, cityCodes);
        }).ToArray(), listing.Cities.Count, listing.Rules.Count, edition);
    }

    /// <summary>The area's ZIPs, city by city, and the edition of the first city read
    /// — each state read once however many of its cities are listed.</summary>
    private async Task<(IReadOnlyDictionary<string, IReadOnlyList<string>> Codes, string Edition)> CodesAsync(
        IEnumerable<string> states, CancellationToken ct)
    {
        Dictionary<string, IReadOnlyList<string>> codes = new(StringComparer.Ordinal);
        string edition = "";
        if (directory is null)
        {
            return (codes, edition);
        }

        // Blank states are skipped and each state is read once, so ten cities in one state cost
        // one directory call.
        foreach (string state in states.Where(s => s.Length > 0).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal))
        {
            foreach (PostalCity city in await directory.CitiesAsync(state, ct).ConfigureAwait(false))
            {
                if (city.PlaceGeoid is { Length: > 0 })
                {
                    // TryAdd keeps the first codes seen for a GEOID; a later duplicate from the
                    // same state read is ignored.
                    codes.TryAdd(city.PlaceGeoid, city.Codes);
                }

                // The edition comes from the first city read in ordinal state order, so it is
                // stable across calls; it stays empty when no city is returned.
                if (edition.Length == 0)
                {
                    edition = city.Edition;
                }
            }
        }

        return (codes, edition);
    }

    /// <summary>Which zone each held ZIP is in — nothing when no zone service is wired in.</summary>
    private async Task<IReadOnlyDictionary<string, string>> HeldByAsync(CancellationToken ct)
    {
        if (zones is null)
        {
            return new Dictionary<string, string>();
        }

        ZoneListing listing = await zones.ListAsync(ct).ConfigureAwait(false);
        // A code held by several zones shows them all, de-duplicated and sorted, joined by commas,
        // such as "East, North".
        return listing.Rows.SelectMany(row => row.Codes.Select(m => (m.PostalCode, row.Zone.Name)))
            .GroupBy(x => x.PostalCode, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Name)
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)),
                StringComparer.Ordinal);
    }

    /// <summary>Drop the city from the service area: retire its own rule when that alone
    /// brings it in, else record the exclusion that cancels it.</summary>
    public Task<string> ExcludeAsync(CityView city, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(city);
        if (area is null)
        {
            return Task.FromResult(NoArea);
        }

        // Retiring the city's own rule only works when no other rule brings it in; otherwise the
        // city would stay, so an exclusion is recorded instead.
        return city.OnlyByItsOwnRule
            ? area.RemoveAsync(new ServiceAreaRule(ServiceAreaRuleKind.City, city.City.PlaceGeoid,
                city.City.Label).Id, ct)
            : area.ExcludeCityAsync(city.City, ct);
    }

    /// <summary>Put back a city by removing its exclusion.</summary>
    public Task<string> IncludeAsync(CityView city, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(city);
        // The rule is rebuilt from kind, GEOID and label to get the same Id the exclusion was
        // stored under.
        return area is null
            ? Task.FromResult(NoArea)
            : area.RemoveAsync(new ServiceAreaRule(ServiceAreaRuleKind.Exclude, city.City.PlaceGeoid,
                city.City.Label).Id, ct);
    }
}
