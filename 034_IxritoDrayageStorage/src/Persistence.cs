using Ixrito.Drayage.Application;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Ixrito.Persistence;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Unknown stored fields are skipped when reading, so documents carrying extra fields still load.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class DriverDocument
{
    // The organization id is unique, so it doubles as Mongo's `_id`.
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("employed")] public bool Employed { get; set; }
    [BsonElement("ownChassis")] public bool OwnChassis { get; set; }
    [BsonElement("roll")] public bool RollAuthorized { get; set; }
    [BsonElement("localOnly")] public bool LocalChassis { get; set; }
    [BsonElement("port")] public bool PortAccess { get; set; }
    [BsonElement("band")] public string? Band { get; set; }

    public DrayageDriver ToDomain() => new(Id, Employed, OwnChassis, RollAuthorized, LocalChassis, PortAccess, Band);

    public static DriverDocument From(DrayageDriver driver) => new()
    {
        Id = driver.Id,
        Employed = driver.Employed,
        OwnChassis = driver.OwnChassis,
        RollAuthorized = driver.RollAuthorized,
        LocalChassis = driver.LocalChassis,
        PortAccess = driver.PortAccess,
        Band = driver.Band,
    };
}

/// <summary>MongoDB-backed driver state, keyed by organization id.</summary>
public sealed class MongoDriverStore : IDriverStore
{
    private readonly Lazy<IMongoCollection<DriverDocument>> _collection;

    /// <summary>
    /// The collection is opened lazily, so building the store never connects; the first query does.
    /// </summary>
    public MongoDriverStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // An empty or null database name falls back to the resolved "drayage" default.
        var name = string.IsNullOrEmpty(database) ? DocumentDatabaseName.Resolve("drayage") : database;
        _collection = new Lazy<IMongoCollection<DriverDocument>>(
            () => DocumentDatabase.Connect(connectionString, name).GetCollection<DriverDocument>("drivers"));
    }

    private IMongoCollection<DriverDocument> Drivers => _collection.Value;

    public async Task<DrayageDriver?> GetAsync(string organizationId, CancellationToken ct = default)
    {
        // A blank id returns null without querying.
        if (string.IsNullOrWhiteSpace(organizationId)) return null;
        var document = await Drivers
            .Find(d => d.Id == organizationId)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        return document?.ToDomain();
    }

    public async Task<IReadOnlyList<DrayageDriver>> ListAsync(CancellationToken ct = default)
    {
        var drivers = new List<DrayageDriver>();
        var documents = await Drivers.Find(FilterDefinition<DriverDocument>.Empty)
            .ToListAsync(ct).ConfigureAwait(false);
        drivers.AddRange(documents.Select(d => d.ToDomain()));
        return drivers;
    }

    /// <summary>
    /// With create false, a missing driver is left absent and nothing reports it; with create true
    /// the driver is inserted.
    /// </summary>
    public Task SaveAsync(DrayageDriver driver, bool create, CancellationToken ct = default)
        => Drivers.ReplaceOneAsync(
            d => d.Id == driver.Id,
            DriverDocument.From(driver),
            new ReplaceOptions { IsUpsert = create },
            ct);

    public Task DeleteAsync(string organizationId, CancellationToken ct = default)
        => Drivers.DeleteOneAsync(d => d.Id == organizationId, ct);
}
