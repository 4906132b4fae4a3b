/*
 * Keeps containers and equipment units in two MongoDB collections, with one store class for each.
 * Both classes open their database lazily, list documents sorted by key, and map them to domain
 * objects. SaveAsync either inserts a new record, turning a duplicate key into a NumTaken
 * exception, or replaces an existing one and throws KeyNotFoundException when none matched. Index
 * creation is internal and left to the seed.
 */
using Ixrito.Drayage.Application;
using Ixrito.Persistence;

using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>The yard, held in MongoDB.</summary>
public sealed class MongoContainerStore : IContainerStore
{
    /// <summary>
    /// No connection is made until the first collection access. A Lazy built from a factory runs
    /// Connect once under concurrent first use, and it rethrows a failed connect on every later
    /// access.
    /// </summary>
    private readonly Lazy<IMongoDatabase> _database;

    public MongoContainerStore(string connectionString, string? database = null)
    {
        // A blank connection string fails here at construction, not at the first query.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // A null or empty name falls back to the resolved "drayage" default. A name of " " has
        // Length 1 and is used as given.
        var name = database is { Length: > 0 } ? database : DocumentDatabaseName.Resolve("drayage");
        _database = new Lazy<IMongoDatabase>(() => DocumentDatabase.Connect(connectionString, name));
    }

    private IMongoCollection<ContainerDocument> Containers => _database.Value.GetCollection<ContainerDocument>("containers");

    /// <summary>
    /// Returns null when no document has that number.
    /// </summary>
    public async Task<Container?> GetAsync(string num, CancellationToken ct = default)
        => (await Containers.Find(c => c.Id == num).FirstOrDefaultAsync(ct).ConfigureAwait(false))?.ToDomain();

    public async Task<IReadOnlyList<Container>> ListAsync(CancellationToken ct = default)
    {
        // The empty filter loads the whole collection into memory, ordered by container number.
        var docs = await Containers.Find(FilterDefinition<ContainerDocument>.Empty).Sort(Builders<ContainerDocument>.Sort.Ascending(c => c.Id))
            .ToListAsync(ct).ConfigureAwait(false);
        var list = new List<Container>();
        list.AddRange(docs.Select(d => d.ToDomain()));
        return list;
    }

    public async Task SaveAsync(Container container, bool create, CancellationToken ct = default)
    {
        var c = Containers;
        // The same document serves both the insert and the replace, and it is built with the
        // current UTC time.
        var doc = ContainerDocument.AsReplacement(container, DateTime.UtcNow);
        if (create)
        {
            try
            {
                // Only a duplicate-key write error becomes ContainerNumTakenException. Every other
                // failure propagates unchanged.
                await c.InsertOneAsync(doc, cancellationToken: ct).ConfigureAwait(false);
            }
            catch (MongoWriteException e) when (e.WriteError.Category == ServerErrorCategory.DuplicateKey)
            {
                throw new ContainerNumTakenException();
            }
            return;
        }
        // There is no upsert option, so an update never creates a container. The filter is on the
        // key alone, so the whole stored document is overwritten.
        var result = await c.ReplaceOneAsync(x => x.Id == container.Num, doc, cancellationToken: ct).ConfigureAwait(false);
        // Id is the key, so MatchedCount can only be 0 or 1, and 0 means the number is unknown.
        if (result.MatchedCount != 1)
            throw new KeyNotFoundException($"Container {container.Num} not found.");
    }

    /// <summary>
    /// Deleting a number that does not exist is not an error, because the delete result is ignored.
    /// </summary>
    public Task DeleteAsync(string num, CancellationToken ct = default) => Containers.DeleteOneAsync(c => c.Id == num, ct);

    /// <summary>Run by the seed, which owns the schema.</summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default) => Containers.Indexes.CreateManyAsync(
    [
        new CreateIndexModel<ContainerDocument>(Builders<ContainerDocument>.IndexKeys.Ascending(c => c.Status)),

        new CreateIndexModel<ContainerDocument>(Builders<ContainerDocument>.IndexKeys.Ascending(c => c.TerminalId)),

        new CreateIndexModel<ContainerDocument>(Builders<ContainerDocument>.IndexKeys.Ascending(c => c.LastFreeDay)),
    ], ct);
}

/// <summary>Units and reefers, held in MongoDB.</summary>
public sealed class MongoEquipmentStore : IEquipmentStore
{
    private readonly Lazy<IMongoDatabase> _database;

    public MongoEquipmentStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var name = database is { Length: > 0 } ? database : DocumentDatabaseName.Resolve("drayage");
        _database = new Lazy<IMongoDatabase>(() => DocumentDatabase.Connect(connectionString, name));
    }

    /// <summary>
    /// The equipment collection is reached through the same lazy database, and the handle is looked
    /// up on each access.
    /// </summary>
    private IMongoCollection<EquipmentDocument> Units => _database.Value.GetCollection<EquipmentDocument>("equipment_units");

    public async Task<EquipmentUnit?> GetAsync(string num, CancellationToken ct = default)
        => (await Units.Find(u => u.Id == num).FirstOrDefaultAsync(ct).ConfigureAwait(false))?.ToDomain();

    public async Task<IReadOnlyList<EquipmentUnit>> ListAsync(CancellationToken ct = default)
    {
        var docs = await Units.Find(FilterDefinition<EquipmentDocument>.Empty).Sort(Builders<EquipmentDocument>.Sort.Ascending(u => u.Id))
            .ToListAsync(ct).ConfigureAwait(false);
        var list = new List<EquipmentUnit>();
        list.AddRange(docs.Select(d => d.ToDomain()));
        return list;
    }

    /// <summary>
    /// Unlike containers, no time is passed in here, so ChangedAt is whatever the unit already
    /// carries.
    /// </summary>
    public async Task SaveAsync(EquipmentUnit unit, bool create, CancellationToken ct = default)
    {
        var u = Units;
        if (create)
        {
            try
            {
                await u.InsertOneAsync(EquipmentDocument.From(unit), cancellationToken: ct).ConfigureAwait(false);
            }
            catch (MongoWriteException e) when (e.WriteError.Category == ServerErrorCategory.DuplicateKey)
            {
                // A duplicate unit number surfaces as EquipmentNumTakenException. Other write
                // errors propagate.
                throw new EquipmentNumTakenException();
            }
            return;
        }
        var result = await u.ReplaceOneAsync(x => x.Id == unit.Num, EquipmentDocument.From(unit), cancellationToken: ct).ConfigureAwait(false);
        // A replace that matched nothing means no unit had that number, and nothing was written.
        if (result.MatchedCount != 1)
            throw new KeyNotFoundException($"Unit {unit.Num} not found.");
    }

    public Task DeleteAsync(string num, CancellationToken ct = default) => Units.DeleteOneAsync(u => u.Id == num, ct);

    /// <summary>Run by the seed, which owns the schema.</summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default) => Units.Indexes.CreateManyAsync(
    [
        new CreateIndexModel<EquipmentDocument>(Builders<EquipmentDocument>.IndexKeys.Ascending(u => u.Status)),
        new CreateIndexModel<EquipmentDocument>(Builders<EquipmentDocument>.IndexKeys.Ascending(u => u.Pool)),
    ], ct);
}
