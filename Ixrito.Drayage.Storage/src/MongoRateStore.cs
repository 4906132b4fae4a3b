using System.ComponentModel.DataAnnotations;
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>IRateStore on MongoDB.</summary>
public sealed class MongoRateStore : IRateStore
{
    /// <summary>The name of the unique route index.</summary>
    internal const string RouteIndex = "route_unique";

    private readonly Lazy<IMongoCollection<RateDocument>> _collection;

    /// <param name="database">
    /// MongoDB database. Leave it unset and each endpoint uses its own, so several can
    /// share one cluster.
    /// </param>
    public MongoRateStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // An empty database name counts as unset and falls back to the resolved default.
        var name = database is { Length: > 0 } ? database : DocumentDatabaseName.Resolve("drayage");
        // Lazy, so no connection is made until the first call that touches the collection.
        _collection = new Lazy<IMongoCollection<RateDocument>>(() =>
            DocumentDatabase.Connect(connectionString, name)
                .GetCollection<RateDocument>("rate"));
    }

    private IMongoCollection<RateDocument> Rates => _collection.Value;

    public async Task<IReadOnlyList<Rate>> ListAsync(CancellationToken ct = default)
    {
        // Sorted by id so listings come back in a stable order.
        var found = await Rates.Find(Builders<RateDocument>.Filter.Empty)
            .Sort(Builders<RateDocument>.Sort.Ascending(r => r.Id))
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. found.Select(d => d.ToDomain())];
    }

    /// <summary>
    /// A blank id returns null without a query.
    /// </summary>
    public async Task<Rate?> GetAsync(string id, CancellationToken ct = default)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : (await Rates.Find(r => r.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false))?.ToDomain();

    /// <param name="create"><c>true</c> to insert; <c>false</c> to replace.</param>
    public async Task SaveAsync(Rate rate, bool create, CancellationToken ct = default)
    {
        var document = RateDocument.Of(rate);

        if (create)
        {
            try
            {
                await Rates.InsertOneAsync(document, cancellationToken: ct).ConfigureAwait(false);
                return;
            }
            // The id is already on file: the route index is only ever dropped, so the key that
            // collides is the rate's own reference.
            catch (MongoWriteException e) when (e.WriteError.Category == ServerErrorCategory.DuplicateKey)
            {
                throw new RateIdTakenException(rate.Id);
            }
        }

        // Replace with a MatchedCount check: a missing id is not inserted, and the exception
        // is thrown.
        var done = await Rates.ReplaceOneAsync(r => r.Id == rate.Id, document, new ReplaceOptions { IsUpsert = false }, ct)
            .ConfigureAwait(false);
        if (done.MatchedCount == 0)
            throw new ValidationException($"No rate '{rate.Id}' to edit.");
    }

    /// <summary>
    /// Deleting an id that isn't there does nothing and raises no error.
    /// </summary>
    public Task DeleteAsync(string id, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return Rates.DeleteOneAsync(r => r.Id == id, ct);
    }

    /// <summary>Drops the unique route index.</summary>
    internal async Task<int> DropRouteIndexAsync(CancellationToken ct = default)
        => await DropIndexAsync(Rates.Indexes, RouteIndex, ct).ConfigureAwait(false);

    /// <summary>Drops a named index, treating one that is already gone as done.</summary>
    internal static async Task<int> DropIndexAsync<T>(IMongoIndexManager<T> indexes, string name, CancellationToken ct)
    {
        try
        {
            await indexes.DropOneAsync(name, ct).ConfigureAwait(false);
            return 1;
        }
        // Never created on this deployment, or already dropped: either is done.
        catch (MongoCommandException e) when (e.Code == 27) { return 0; }
    }
}
