/*
 * Looks up city coordinates by place geoid or by locode in a reference collection, reading only a
 * fixed set of fields. Both lookups go through an ICityRows source and turn each row into a
 * CityLocation with Map. Rows that lack a usable geoid or coordinates are dropped.
 */
using System.Collections;
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>Geography's <c>geography_city</c> collection, read only.</summary>
internal sealed class MongoCityLocations : ICityLocations
{
    /// <summary>Geography's persisted collection.</summary>
    public const string CityCollection = "geography_city";

    /// <summary>
    /// Both lookups share this projection, and the locode lookup adds its two code fields to it.
    /// </summary>
    private static readonly string[] Fields =
        ["place_geoid", "name", "state", "lat", "lng", "is_cdp"];

    private readonly ICityRows _rows;

    public MongoCityLocations(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // A null or empty name falls back to the resolved reference database.
        DatabaseName = database is { Length: > 0 } ? database : DocumentDatabaseName.ResolveReference();
        var name = DatabaseName;
        _rows = new MongoCityRows(new Lazy<IMongoCollection<BsonDocument>>(() =>
            DocumentDatabase.Connect(connectionString, name).GetCollection<BsonDocument>(CityCollection)));
    }

    /// <summary>The database the reference collection is read from.</summary>
    public string DatabaseName { get; }

    /// <summary>
    /// Takes a row source directly, with no connection string and no name resolution.
    /// </summary>
    internal MongoCityLocations(ICityRows rows, string database = "test")
    {
        _rows = rows;
        DatabaseName = database;
    }

    public async Task<IReadOnlyList<CityLocation>> LocateAsync(
        IReadOnlyCollection<string> placeGeoids, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(placeGeoids);
        // Empty input returns before any query.
        if (placeGeoids.Count == 0) return [];
        var rows = await _rows.FindAsync(placeGeoids, Fields, ct).ConfigureAwait(false);
        // Map returns null for rows it rejects, and those are dropped, so the result can be
        // shorter than the input.
        return [.. rows.Select(Map).OfType<CityLocation>()];
    }

    public async Task<IReadOnlyDictionary<string, CityLocation>> LocateByLocodeAsync(
        IReadOnlyCollection<string> locodes, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(locodes);
        // Case-insensitive keys let callers look up a code in any casing, even though matching
        // below is done on upper case.
        var located = new Dictionary<string, CityLocation>(StringComparer.OrdinalIgnoreCase);
        if (locodes.Count == 0) return located;
        // For example, uslax and USLAX become one wanted USLAX. Stored codes are compared
        // ordinally against these, so a stored lower-case code never matches.
        var wanted = locodes.Select(l => l.ToUpperInvariant()).Distinct(StringComparer.Ordinal).ToList();
        var rows = await _rows.FindByLocodeAsync(wanted, [.. Fields, "locode", "locode_alternates"], ct).ConfigureAwait(false);
        foreach (var row in rows)
        {
            if (Map(row) is not { } found) continue;
            // A row adds each wanted code it carries, primary or alternate. When two rows share a
            // code, TryAdd keeps the first row seen.
            foreach (var code in Locodes(row))
                if (wanted.Contains(code, StringComparer.Ordinal)) located.TryAdd(code, found);
        }
        return located;
    }

    /// <summary>
    /// Yields the primary code, then the string entries of the alternates array, skipping
    /// non-string values and a non-array field.
    /// </summary>
    private static IEnumerable<string> Locodes(BsonDocument row)
    {
        if (row.TryGetValue("locode", out var primary) && primary.IsString) yield return primary.AsString;
        if (row.TryGetValue("locode_alternates", out var alternates)
            && alternates is BsonArray rental)
            foreach (var code in rental.Where(v => v.IsString)) yield return code.AsString;
    }

    /// <summary>A row missing a coordinate or a place geoid locates nothing.</summary>
    internal static CityLocation? Map(BsonDocument row)
    {
        if (!row.TryGetValue("lat", out var latValue) || !latValue.IsNumeric)   return null;
        if (!row.TryGetValue("lng", out var lngValue) || !lngValue.IsNumeric)   return null;
        var geoid = row.TryGetValue("place_geoid", out var geoidValue) && geoidValue.IsString
            ? geoidValue.AsString : null;
        if (string.IsNullOrEmpty(geoid)) return null;
        // Name falls back to the geoid and state to empty, and is_cdp is true only when stored as
        // boolean true. Integer and double coordinates are both converted to double.
        return new CityLocation(
            geoid,
            row.TryGetValue("name", out var nameValue) && nameValue.IsString ? nameValue.AsString : geoid,
            row.TryGetValue("state", out var stateValue) && stateValue.IsString ? stateValue.AsString : "",
            latValue.ToDouble(), lngValue.ToDouble(),
            row.TryGetValue("is_cdp", out var cdp) && cdp.IsBoolean && cdp.AsBoolean);
    }
}
