using System.ComponentModel.DataAnnotations;
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>ITariffStore on MongoDB.</summary>
public sealed class MongoTariffStore : ITariffStore
{
    private readonly Lazy<IMongoCollection<TariffDocument>> _collection;

    /// <param name="database">
    /// MongoDB database. Leave it unset and each endpoint uses its own, so several can
    /// share one cluster.
    /// </param>
    public MongoTariffStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // An empty database name counts as unset and falls back to the resolved default.
        var name = database is { Length: > 0 } ? database : DocumentDatabaseName.Resolve("drayage");
        _collection = new Lazy<IMongoCollection<TariffDocument>>(() =>
            DocumentDatabase.Connect(connectionString, name)
                .GetCollection<TariffDocument>("rate_tariff"));
    }

    private IMongoCollection<TariffDocument> Tariffs => _collection.Value;

    public async Task<IReadOnlyList<Tariff>> ListAsync(CancellationToken ct = default)
    {
        var found = await Tariffs.Find(Builders<TariffDocument>.Filter.Empty)
            .Sort(Builders<TariffDocument>.Sort.Ascending(t => t.Id))
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. found.Select(d => d.ToDomain())];
    }

    /// <summary>
    /// Inserts each tariff that is not already there, and leaves what is alone.
    /// </summary>
    /// <remarks>
    /// Only new ids are written — a tariff that exists is left exactly as it is, so
    /// seeding can run again and again.
    /// </remarks>
    public async Task<int> AddMissingAsync(IReadOnlyList<Tariff> tariffs, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tariffs);

        var written = 0;
        // One upsert per tariff, not a batch; a failure partway leaves the earlier ones written.
        foreach (var tariff in tariffs)
        {
            // SetOnInsert only writes when the upsert inserts, so an existing tariff is never
            // touched; dates and status are not seeded and read back as none and Active.
            var result = await Tariffs.UpdateOneAsync(
                t => t.Id == tariff.Id,
                Builders<TariffDocument>.Update
                    .SetOnInsert(t => t.Direction, tariff.Direction.ToString())
                    .SetOnInsert(t => t.Party, tariff.PartyOrganizationId)
                    .SetOnInsert(t => t.Market, tariff.Market)
                    .SetOnInsert(t => t.Note, tariff.Note),
                new UpdateOptions { IsUpsert = true }, ct).ConfigureAwait(false);
            // UpsertedId is set only on insert, so the count is new tariffs only; 0 on a rerun.
            if (result.UpsertedId is not null) written++;
        }
        return written;
    }

    /// <summary>
    /// Unlike the rate store, a blank id is still queried.
    /// </summary>
    public async Task<Tariff?> GetAsync(string id, CancellationToken ct = default)
        => (await Tariffs.Find(t => t.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false))?.ToDomain();

    /// <param name="create"><c>true</c> to insert; <c>false</c> to replace.</param>
    public async Task SaveAsync(Tariff tariff, bool create, CancellationToken ct = default)
    {
        var document = TariffDocument.Of(tariff);

        if (create)
        {
            // A duplicate id is the taken reference, which the service retries with the next one.
            try
            {
                await Tariffs.InsertOneAsync(document, cancellationToken: ct).ConfigureAwait(false);
            }
            catch (MongoWriteException e) when (e.WriteError.Category == ServerErrorCategory.DuplicateKey)
            {
                throw new TariffIdTakenException(tariff.Id);
            }
            return;
        }

        // Replace without upsert, with a MatchedCount check: a missing id writes nothing and the
        // exception is thrown.
        var done = await Tariffs.ReplaceOneAsync(t => t.Id == tariff.Id, document,
            new ReplaceOptions { IsUpsert = false }, ct).ConfigureAwait(false);
        if (done.MatchedCount == 0)
            throw new ValidationException($"No tariff '{tariff.Id}' to edit.");
    }

    public Task DeleteAsync(string id, CancellationToken ct = default)
        => Tariffs.DeleteOneAsync(t => t.Id == id, ct);

    /// <summary>
    /// Reads every tariff to find the highest reference, then adds one; two callers at once can get
    /// the same reference.
    /// </summary>
    public async Task<string> NextReferenceAsync(CancellationToken ct = default)
        => TariffService.Format(TariffService.Highest(
            (await ListAsync(ct).ConfigureAwait(false)).Select(t => t.Id)) + 1);
}
