using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Every place a study could rest on, and every place that could be removed
/// from one, answered without a shipment existing: the page is where a region
/// is chosen before any order is taken.
///
/// A consulted library feature, so relayed: a main service still serves it
/// from its own copy of the library, a plain host from a forwarded connection.
/// </summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IServiceAreaCities
{
    /// <summary>A market, alphabetical by state and then city.</summary>
    Task<IReadOnlyList<ServiceAreaCity>> InMarketAsync(string cbsa, CancellationToken ct = default);

    /// <summary>A county, by its five-digit geoid.</summary>
    Task<IReadOnlyList<ServiceAreaCity>> InCountyAsync(string countyGeoid, CancellationToken ct = default);

    /// <summary>What a radius of <paramref name="miles"/> around the point takes in, nearest first.</summary>
    Task<IReadOnlyList<ServiceAreaCity>> WithinAsync(double latitude, double longitude, double miles, CancellationToken ct = default);

    /// <summary>
    /// The places named by their geoids. Unlike the other queries, this starts from known places
    /// rather than from a market, county, radius, box or text. Every other query here answers from
    /// a region or a search and returns what falls inside it. This one answers for places already
    /// picked, so a saved selection can be shown again.
    /// </summary>
    Task<IReadOnlyList<ServiceAreaCity>> FindAsync(IReadOnlyCollection<string> placeGeoids, CancellationToken ct = default);

    /// <summary>Substring, not prefix: "angeles" finds Los Angeles and "falls"
    /// Falls Church.</summary>
    Task<IReadOnlyList<ServiceAreaCity>> SearchAsync(string text, int limit = 20, CancellationToken ct = default);

    /// <summary>Every place in the box, capped at <paramref name="limit"/>.</summary>
    Task<IReadOnlyList<ServiceAreaCity>> InBoxAsync(double south, double west, double north, double east, int limit = 2000, CancellationToken ct = default);

    /// <summary>Markets, by name.</summary>
    Task<IReadOnlyList<ServiceAreaMarket>> MarketsAsync(string text, int limit = 20, CancellationToken ct = default);

    /// <summary>Every state the study has a city in, alphabetical.</summary>
    Task<IReadOnlyList<string>> StatesAsync(CancellationToken ct = default);

    /// <summary>A state's counties and the cities they contain, alphabetical by
    /// county.</summary>
    Task<IReadOnlyList<ServiceAreaCounty>> CountiesAsync(string state, CancellationToken ct = default);
}
