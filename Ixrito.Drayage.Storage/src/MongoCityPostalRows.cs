/*
 * Reads city-to-postal-code reference rows from MongoDB. CityPostalDocument maps the stored field
 * names and converts a row to CityPostalCode. MongoCityPostalRows answers three lookups: by state,
 * by state and city, and by country and postal code. The collection sits behind a Lazy, so it is
 * only resolved on the first query.
 */
using Ixrito.Drayage.Application;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// A city→postal-code reference row: one document per (state, city, postal code).
/// </summary>
[BsonIgnoreExtraElements]
internal sealed class CityPostalDocument
{
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("country_iso2")] public string Country { get; set; } = "";
    [BsonElement("postal_code")] public string PostalCode { get; set; } = "";
    [BsonElement("state")] public string State { get; set; } = "";
    [BsonElement("city")] public string City { get; set; } = "";
    [BsonElement("state_fips")] public string? StateFips { get; set; }
    [BsonElement("city_lsad")] public string? CityLsad { get; set; }
    [BsonElement("place_geoid")] public string? PlaceGeoid { get; set; }
    [BsonElement("is_cdp")] public bool? IsCdp { get; set; }
    [BsonElement("method")] public string? Method { get; set; }
    [BsonElement("overlap_pct")] public double? OverlapPct { get; set; }
    [BsonElement("edition")] public string? Edition { get; set; }

    /// <summary>
    /// A missing method or edition becomes an empty string here, while the other optional fields
    /// stay null in the domain value.
    /// </summary>
    public CityPostalCode ToDomain() => new(
        Country, PostalCode, State, City, CityLsad, PlaceGeoid, IsCdp,
        Method ?? "", OverlapPct, Edition ?? "");
}

internal sealed class MongoCityPostalRows : ICityPostalRows
{
    private readonly Lazy<IMongoCollection<CityPostalDocument>> _rows;

    public MongoCityPostalRows(Lazy<IMongoCollection<CityPostalDocument>> rows) => _rows = rows;

    /// <summary>
    /// One entry per city of the given state, carrying the city's place GEOID,
    /// country, every postal code listed for it and its edition.
    /// </summary>
    public async Task<List<CityGroup>> CitiesAsync(string state, CancellationToken ct)
    {
        // The state's rows are grouped by city name on the server. Each scalar field takes the
        // greatest value among that city's rows, so rows that disagree collapse to one value.
        // Codes keeps every row's postal code, duplicates included, in no set order.
        var grouped = await _rows.Value.Aggregate()
            .Match(d => d.State == state)
            .Group(d => d.City, g => new
            {
                City = g.Key,
                PlaceGeoid = g.Max(d => d.PlaceGeoid),
                Country = g.Max(d => d.Country),
                Codes = g.Select(d => d.PostalCode).ToList(),
                Edition = g.Max(d => d.Edition)
            })
            .ToListAsync(ct).ConfigureAwait(false);
        // A null Country becomes an empty string, while PlaceGeoid and Edition pass through
        // unchanged.
        return grouped.Select(g => new CityGroup(g.City, g.PlaceGeoid, g.Country ?? "", g.Codes, g.Edition)).ToList();
    }

    public Task<List<CityPostalDocument>> CodesOfCityAsync(string state, string city, CancellationToken ct)
        => _rows.Value.Find(d => d.State == state && d.City == city)
            .Sort(Builders<CityPostalDocument>.Sort.Ascending(d => d.PostalCode))
            .ToListAsync(ct);

    /// <summary>
    /// Several cities can share one postal code, and without a sort the matching row that comes
    /// back is not fixed; the result is null when no row matches.
    /// </summary>
    public Task<CityPostalDocument?> ByCodeAsync(string country, string postalCode, CancellationToken ct)
        => _rows.Value.Find(d => d.Country == country && d.PostalCode == postalCode)
            .FirstOrDefaultAsync(ct);
}
