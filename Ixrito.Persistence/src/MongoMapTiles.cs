using MongoDB.Bson;
using MongoDB.Driver;
namespace Ixrito.Persistence;

using Ixrito.Application;
/// <summary>
/// <see cref="IMapTiles"/> over the MongoDB tile store: one collection per set named
/// <c>map_tile_{set}</c>, one document per tile keyed by <see cref="TileKey"/> with the tile in
/// <c>data</c>, decoded through <see cref="MapTileCodec"/>.
/// </summary>
/// <remarks>
/// A set is present once its collection exists. <paramref name="database"/> falls back to the
/// reference master database when it is empty.
/// </remarks>
public sealed class MongoMapTiles : IMapTiles
{
    /// <summary>The collection-name prefix: set "volcanoes" is collection <c>map_tile_volcanoes</c>.</summary>
    public const string Prefix = "map_tile_";

    /// <summary>The database the tiles are read from.</summary>
    public string DatabaseName { get; }

    private readonly IMapTileRows _rows;
    /// <summary>
    /// Holds only positive answers per set. It is read and written only while holding _gate.
    /// </summary>
    private readonly Dictionary<string, bool> _has = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MongoMapTiles(string connectionString, string database = null!)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // A null or empty name falls back to the reference master.
        DatabaseName = database is { Length: > 0 } ? database : DocumentDatabaseName.ResolveReferenceMaster();
        // Lazy, so no connection opens until the first existence check or tile read.
        var connected = new Lazy<IMongoDatabase>(() => DocumentDatabase.Connect(connectionString, DatabaseName));
        _rows = new MongoMapTileRows(connected);
    }

    /// <summary>Rows from a caller-supplied source — the seam the tests drive without a host.</summary>
    internal MongoMapTiles(IMapTileRows rows, string database = "test")
    {
        _rows = rows;
        DatabaseName = database;
    }

    /// <summary>The collection a set's tiles sit in ("map_tile_" + set).</summary>
    public static string CollectionOf(string set) => Prefix + set;

    public async Task<bool> HasAsync(string set, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(set);
        // One caller at a time through the lookup, the existence query and the cache fill. A slow
        // query therefore holds up every other HasAsync.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_has.TryGetValue(set, out var known))
            {
                return known; // false is not cached — a block built while we run is served on the next ask
            }

            var present = await _rows.ExistsAsync(CollectionOf(set), ct).ConfigureAwait(false);
            if (present)
            {
                _has[set] = true;
            }

            return present;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<MapTile?> ReadAsync(string set, int z, int x, int y, CancellationToken ct = default)
    {
        // A missing document, or one without binary tile data, is a miss, never a throw.
        ArgumentException.ThrowIfNullOrWhiteSpace(set);
        // TileKey.Of(z, x, y) is the document id within the set's own collection.
        var document = await _rows.FindAsync(CollectionOf(set), TileKey.Of(z, x, y), ct).ConfigureAwait(false);
        if (document is null || !document.TryGetValue("data", out var raw) || raw is not BsonBinaryData data)
        {
            return null;
        }

        return MapTileCodec.Decode(set, z, x, y, data.Bytes);
    }
}

/// <summary>The collections behind a tile family — the seam a fake drives instead of a host.</summary>
internal interface IMapTileRows
{
    Task<bool> ExistsAsync(string collection, CancellationToken ct);

    Task<BsonDocument?> FindAsync(string collection, string id, CancellationToken ct);
}

/// <summary>Production <see cref="IMapTileRows"/>: the connected database's collections.</summary>
internal sealed class MongoMapTileRows(Lazy<IMongoDatabase> database) : IMapTileRows
{
    private Lazy<IMongoDatabase> _database = database;

    // Collection existence, not non-emptiness: a name listing filtered to the one collection.
    public async Task<bool> ExistsAsync(string collection, CancellationToken ct)
    {
        // Filters on the exact name, so at most one name comes back, and an empty collection still
        // counts as present.
        var names = await _database.Value.ListCollectionNames(new ListCollectionNamesOptions { Filter = new BsonDocument("name", collection) }, ct).ToListAsync(ct).ConfigureAwait(false);
        return names.Count > 0;
    }

    public Task<BsonDocument?> FindAsync(string collection, string id, CancellationToken ct) => _database.Value.GetCollection<BsonDocument>(collection).Find(new BsonDocument("_id", id)).FirstOrDefaultAsync(ct)!;
}
