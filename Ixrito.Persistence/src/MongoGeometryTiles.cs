using Ixrito.Application;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;

namespace Ixrito.Persistence;

/// <summary>
/// Reference geometry screened by viewport: each row carries tile keys written at load time, so a
/// read matches the viewport's covering keys against those keys instead of reading every row, then
/// screens the matches by their bounding box.
/// </summary>
public sealed class MongoGeometryTiles : IGeometryTiles
{
    /// <summary>
    /// Trailing underscores make the prefix check require the separator, so "roads" is rejected
    /// while "road_x" is accepted.
    /// </summary>
    private static readonly string[] Domains = ["geography_", "road_"];

    private readonly IGeometryRows _rows;

    /// <param name="database">Null or empty defers to <see cref="DocumentDatabaseName"/>, resolved
    /// here; the connection itself opens at first read.</param>
    public MongoGeometryTiles(
        string connectionString,
        string? database = null,
        IReadOnlyDictionary<string, IReadOnlyList<int>>? keyedZooms = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        _keyedZooms = keyedZooms ?? new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);
        // Captured into a local so the lazy factory reads a settled name rather than the property.
        DatabaseName = string.IsNullOrEmpty(database) ? DocumentDatabaseName.ResolveReference() : database;
        var name = DatabaseName;
        _rows = new MongoGeometryRows(
            new Lazy<IMongoDatabase>(() => DocumentDatabase.Connect(connectionString, name)));
    }

    // Geometry and properties go out as relaxed extended JSON, so numbers stay plain numbers.
    private static readonly JsonWriterSettings GeoJson = new() { OutputMode = JsonOutputMode.RelaxedExtendedJson };

    // Internal seam: tests drive the tile screen over an IGeometryRows standing in for Mongo.
    internal MongoGeometryTiles(IGeometryRows rows, string? database = "test", IReadOnlyDictionary<string, IReadOnlyList<int>>? keyedZooms = null)
    {
        _rows = rows;
        _keyedZooms = keyedZooms ?? new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);
        // The seam keeps database as given, so a null here stays null instead of being resolved.
        DatabaseName = database;
    }

    private readonly IReadOnlyDictionary<string, IReadOnlyList<int>> _keyedZooms;

    /// <summary>The database the reads target (seam instances pin one).</summary>
    public string? DatabaseName { get; }

    public Task<IReadOnlyList<GeometryFeature>> InViewportAsync(
        string collection, GeoBounds viewport, int zoom, CancellationToken ct = default) =>
        QueryAsync(collection, viewport, zoom, null, ct);

    public Task<IReadOnlyList<GeometryFeature>> InViewportAsync(
        string collection, GeoBounds viewport, int zoom, IReadOnlyList<string> fields, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fields);
        foreach (var field in fields)
            // Top-level names only: `$x` is an operator and a dotted path reaches into a nested document.
            if (string.IsNullOrWhiteSpace(field) || field.StartsWith('$') || field.Contains('.'))
                throw new ArgumentException(
                    $"'{field}' is not a top-level field name; ask for a row's own fields, not paths or operators.", nameof(fields));

        // Normalized: {"name","name"} is {"name"}.
        return QueryAsync(collection, viewport, zoom, fields.Distinct(StringComparer.Ordinal).ToList(), ct);
    }

    private async Task<IReadOnlyList<GeometryFeature>> QueryAsync(
        string collection, GeoBounds viewport, int zoom, IReadOnlyList<string>? fields, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(collection);
        if (!Domains.Any(d => collection.StartsWith(d, StringComparison.Ordinal)))
            throw new ArgumentException($"'{collection}' is not a reference geometry dataset; only geography_* and road_* collections are read.", nameof(collection));
        // Equal edges pass, so a single point or line can serve as a viewport.
        if (viewport.West > viewport.East || viewport.South > viewport.North)
            throw new ArgumentException($"The viewport {viewport} is inverted. One that crosses the antimeridian is the caller's to split into two.", nameof(viewport));

        // A collection's own declared zooms take precedence over the shared TileKey.KeyedZooms;
        // the key zoom picks which tile-key field and cells the read matches on.
        var keyZoom = TileKey.KeyZoomFor(zoom, _keyedZooms.TryGetValue(collection, out var declared) ? declared : TileKey.KeyedZooms);
        var keys = TileKey.Covering(viewport, keyZoom);
        // An empty list, not null, reaches the row reader when no fields were asked for, so only
        // the always-read fields are projected.
        var rows = await _rows.FindAsync(collection, TileKey.Field(keyZoom), keys, fields ?? [], ct).ConfigureAwait(false);
        var featured = new List<GeometryFeature>(rows.Count);
        foreach (var row in rows)
        {
            var bounds = BoundsOf(collection, row);
            // The tile keys only narrow the read; the box screen decides.
            if (viewport.Intersects(bounds))
                featured.Add(new GeometryFeature(row["_id"].ToString(),
                    row.TryGetValue("name", out var name) && name.IsString ? name.AsString : null,
                    bounds,
                    row["geometry"].ToJson(GeoJson),
                    fields == null ? null : PropertiesOf(row, fields)));
        }
        return featured;
    }

    // The asked-for fields as JSON, null where a row lacks one.
    private static string PropertiesOf(BsonDocument row, IReadOnlyList<string> fields)
    {
        var selected = new BsonDocument();
        // Requested fields absent from a row are written as JSON null so every row carries the
        // same set of keys.
        foreach (var field in fields) selected[field] = row.TryGetValue(field, out var value) ? value : BsonNull.Value;
        return selected.ToJson(GeoJson);
    }

    private static GeoBounds BoundsOf(string collection, BsonDocument row)
    {
        // Exactly four numeric entries are required, read as west, south, east, north; any other
        // shape throws instead of guessing bounds.
        if (row.TryGetValue("bbox", out var bbox) && bbox is BsonArray { Count: 4 } b && b.All(v => v.IsNumeric))
            return new GeoBounds(b[0].ToDouble(), b[1].ToDouble(), b[2].ToDouble(), b[3].ToDouble());

        throw new InvalidDataException($"{collection}/{row.GetValue("_id", BsonNull.Value)} has tile keys but no [west, south, east, north] bbox; its loader must write one (data-architecture.md § Tier 1).");
    }
}

/// <summary>
/// The persistence-side read of reference geometry behind <see cref="MongoGeometryTiles"/>, split
/// out so tests can stand in for Mongo.
/// </summary>
internal interface IGeometryRows
{
    Task<IReadOnlyList<BsonDocument>> FindAsync(
        string collection, string keyField, IReadOnlyList<string> keys, IReadOnlyList<string> fields, CancellationToken ct);
}

internal sealed class MongoGeometryRows(Lazy<IMongoDatabase> database) : IGeometryRows
{
    // name, bbox and geometry are always read: the screen and the feature need them.
    private static readonly string[] Always = ["name", "bbox", "geometry"];

    public async Task<IReadOnlyList<BsonDocument>> FindAsync(
        string collection, string keyField, IReadOnlyList<string> keys, IReadOnlyList<string> fields, CancellationToken ct)
    {
        var projection = new BsonDocument();
        // Distinct stops a requested "bbox" or "name" from being projected twice.
        foreach (var f in Always.Concat(fields).Distinct(StringComparer.Ordinal)) projection[f] = 1;

        return await database.Value.GetCollection<BsonDocument>(collection)
            .Find(Builders<BsonDocument>.Filter.In(keyField, keys))
            .Project(projection)
            .ToListAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>DI wiring for <see cref="MongoGeometryTiles"/>.</summary>
public static class GeometryTilesRegistration
{
    /// <param name="connectionString">The reference store's MongoDB connection string.</param>
    /// <remarks>A singleton — it holds no per-request state.</remarks>
    public static IServiceCollection AddGeometryTiles(this IServiceCollection services, string connectionString)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // The database is the reference dataset's own, resolved when the store is built — see the
        // MongoGeometryTiles database parameter.
        services.AddSingleton<IGeometryTiles>(new MongoGeometryTiles(connectionString));
        return services;
    }
}
