using Ixrito.Drayage.Application;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Ixrito.Persistence;

namespace Ixrito.Drayage.Storage;

/// <summary>MongoDB-backed driver state, keyed by organization id.</summary>
public sealed class MongoDriverStore : IDriverStore
{
    private readonly Lazy<IMongoCollection<DriverDocument>> _collection;

    public MongoDriverStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var name = string.IsNullOrEmpty(database) ? DocumentDatabaseName.Resolve("drayage") : database;
        // The constructor does not connect; the first call that touches Drivers opens the
        // connection once.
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
        // There is no sort, so the list comes back in whatever order the server returns.
        var documents = await Drivers.Find(FilterDefinition<DriverDocument>.Empty)
            .ToListAsync(ct).ConfigureAwait(false);
        drivers.AddRange(documents.Select(d => d.ToDomain()));
        return drivers;
    }

    /// <summary>
    /// With create true this upserts, so an existing driver under the same id is overwritten rather
    /// than rejected. With create false, an unknown id matches nothing and the call completes
    /// without error.
    /// </summary>
    public Task SaveAsync(DrayageDriver driver, bool create, CancellationToken ct = default)
        => Drivers.ReplaceOneAsync(
            d => d.Id == driver.OrganizationId,
            DriverDocument.From(driver),
            new ReplaceOptions { IsUpsert = create },
            ct);

    /// <summary>
    /// An id that matches nothing deletes nothing and raises no error.
    /// </summary>
    public Task DeleteAsync(string organizationId, CancellationToken ct = default)
        => Drivers.DeleteOneAsync(d => d.Id == organizationId, ct);
}
