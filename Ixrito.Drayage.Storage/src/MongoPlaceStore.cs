/*
 * Stores Place records in a MongoDB "places" collection and reads them back as domain Places. The
 * constructor only fixes the database name and sets up a Lazy that connects and opens the
 * collection on first access, so construction does no I/O. GetAsync normalises the locode before
 * looking it up, and ListAsync returns every place sorted by name. SaveAsync overwrites a place by
 * id, while AddMissingAsync seeds places without touching ones already stored.
 */
using Ixrito.Drayage.Application;
using MongoDB.Driver;
using Ixrito.Persistence;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// MongoDB-backed place catalogue: one document per Place in the
/// <c>"places"</c> collection, keyed by the Place's normalised locode.
/// </summary>
public sealed class MongoPlaceStore : IPlaceStore, IStarterPlaceWriter
{
    private readonly Lazy<IMongoCollection<PlaceDocument>> _collection;

    public MongoPlaceStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // A null or empty database argument falls back to DocumentDatabaseName.Resolve with
        // "drayage".
        DatabaseName = database is { Length: > 0 } d ? d : DocumentDatabaseName.Resolve("drayage");
        var name = DatabaseName;
        _collection = new Lazy<IMongoCollection<PlaceDocument>>(() =>
            DocumentDatabase.Connect(connectionString, name)
                .GetCollection<PlaceDocument>("places"));
    }

    public string DatabaseName { get; }

    private IMongoCollection<PlaceDocument> Places => _collection.Value;

    public async Task<Place?> GetAsync(string locode, CancellationToken ct = default)
    {
        // Blank input returns null without querying.
        if (string.IsNullOrWhiteSpace(locode)) return null;
        var id = Place.NormaliseLocode(locode);
        var doc = await Places.Find(p => p.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return doc?.ToDomain();
    }

    public async Task<IReadOnlyList<Place>> ListAsync(CancellationToken ct = default)
    {
        var docs = await Places.Find(FilterDefinition<PlaceDocument>.Empty)
            .Sort(Builders<PlaceDocument>.Sort.Ascending(p => p.Name))
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public Task SaveAsync(Place place, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(place);
        ArgumentException.ThrowIfNullOrWhiteSpace(place.Locode);
        var doc = PlaceDocument.From(place);
        // The upsert replaces the whole stored document for this id, or inserts it when none
        // exists.
        return Places.ReplaceOneAsync(
            p => p.Id == doc.Id,
            doc,
            new ReplaceOptions { IsUpsert = true },
            ct);
    }

    public async Task<int> AddMissingAsync(IReadOnlyList<Place> places, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(places);
        if (places.Count == 0) return 0;
        var docs = places.Select(PlaceDocument.From).ToList();
        // IsOrdered = false: keep inserting past an already-seeded document's
        // duplicate-id error and count only the documents actually written.
        try
        {
            await Places.InsertManyAsync(docs, new InsertManyOptions { IsOrdered = false }, ct)
                .ConfigureAwait(false);
            return docs.Count;
        }
        catch (MongoBulkWriteException<PlaceDocument> ex)
            when (ex.WriteErrors.All(w => w.Category == ServerErrorCategory.DuplicateKey))
        {
            // For example, five places with two already stored give two duplicate-key errors, so 3
            // is returned.
            return docs.Count - ex.WriteErrors.Count;
        }
    }

    /// <summary>The Place-name index, for the host's startup index pass (an index
    /// that already exists is a no-op).</summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default)
        => Places.Indexes.CreateOneAsync(
            new CreateIndexModel<PlaceDocument>(Builders<PlaceDocument>.IndexKeys.Ascending(p => p.Name)),
            cancellationToken: ct);
}
