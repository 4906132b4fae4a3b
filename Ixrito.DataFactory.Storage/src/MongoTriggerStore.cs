/*
 * Stores triggers in the MongoDB "triggers" collection and coordinates their firing. Summaries and
 * details are computed against the current time from FactoryDatabase's clock, so repeated reads
 * can differ. ClaimFireAsync and ReleaseFireAsync work as a pair. A claim advances LastFire
 * atomically to a slot, and a release can set it back to the previous value, but only while
 * LastFire still holds that slot.
 */
using Ixrito.DataFactory.Application.Triggers;
using MongoDB.Driver;

namespace Ixrito.DataFactory.Storage;

public sealed class MongoTriggerStore : ITriggerStore
{
    private readonly FactoryDatabase _database;
    private readonly IMongoCollection<TriggerDocument> _triggers;

    public MongoTriggerStore(FactoryDatabase database)
    {
        _database = database;
        _triggers = database.Db.GetCollection<TriggerDocument>("triggers");
    }

    public async Task<IReadOnlyList<TriggerSummary>> ListAsync(CancellationToken ct = default)
    {
        // Read once before the query so every summary in the list is computed against the same
        // instant.
        DateTimeOffset now = _database.Clock.GetUtcNow();
        List<TriggerDocument> docs = await _triggers
            .Find(Builders<TriggerDocument>.Filter.Empty)
            .SortBy(t => t.Id)
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToSummary(now))];
    }

    public async Task<TriggerDetail?> DetailAsync(string id, CancellationToken ct = default)
    {
        TriggerDocument? doc = await _triggers.Find(t => t.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return doc?.ToDetail(_database.Clock.GetUtcNow());
    }

    public async Task<TriggerSummary> SaveAsync(TriggerSummary trigger, CancellationToken ct = default)
    {
        TriggerDocument doc = TriggerDocument.From(trigger);
        // Only Kind, Recurrence, Enabled and Pipelines are set, so LastFire survives a save. An
        // unknown id is inserted, and ReturnDocument.After returns the stored state, including the
        // untouched fields.
        TriggerDocument stored = await _triggers.FindOneAndUpdateAsync(
            filter: t => t.Id == doc.Id,
            update: Builders<TriggerDocument>.Update
                .Set(t => t.Kind, doc.Kind)
                .Set(t => t.Recurrence, doc.Recurrence)
                .Set(t => t.Enabled, doc.Enabled)
                .Set(t => t.Pipelines, doc.Pipelines),
            options: new FindOneAndUpdateOptions<TriggerDocument>
            {
                IsUpsert = true,
                ReturnDocument = ReturnDocument.After
            },
            cancellationToken: ct).ConfigureAwait(false);
        return stored.ToSummary(_database.Clock.GetUtcNow());
    }

    public Task SetEnabledAsync(string id, bool enabled, CancellationToken ct = default)
    {
        return _triggers.UpdateOneAsync(t => t.Id == id,
            Builders<TriggerDocument>.Update.Set(t => t.Enabled, enabled), cancellationToken: ct);
    }

    /// <summary>
    /// Deleting a missing id matches nothing and raises no error.
    /// </summary>
    public Task DeleteAsync(string id, CancellationToken ct = default)
    {
        return _triggers.DeleteOneAsync(t => t.Id == id, ct);
    }

    public async Task<bool> ClaimFireAsync(string id, DateTimeOffset slot, CancellationToken ct = default)
    {
        DateTime at = slot.UtcDateTime;
        // The filter acts as the lock. It matches only an enabled trigger whose LastFire is null
        // or earlier than the slot. If two callers claim 10:00, only the first sees ModifiedCount
        // 1. A repeat claim for 10:00 or an earlier slot matches nothing and returns false.
        UpdateResult result = await _triggers.UpdateOneAsync(
            filter: t => t.Id == id && t.Enabled && (t.LastFire == null || t.LastFire < at),
            update: Builders<TriggerDocument>.Update.Set(t => t.LastFire, at),
            cancellationToken: ct).ConfigureAwait(false);
        return result.ModifiedCount == 1;
    }

    public Task ReleaseFireAsync(string id, DateTimeOffset slot, DateTimeOffset? previous,
        CancellationToken ct = default)
    {
        DateTime at = slot.UtcDateTime;
        // Matching LastFire against the slot keeps a release from undoing a newer claim. A null
        // previous clears LastFire.
        return _triggers.UpdateOneAsync(
            filter: t => t.Id == id && t.LastFire == at,
            update: Builders<TriggerDocument>.Update
                .Set(t => t.LastFire, previous?.UtcDateTime),
            cancellationToken: ct);
    }
}
