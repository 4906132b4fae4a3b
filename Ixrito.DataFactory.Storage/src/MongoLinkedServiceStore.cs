/*
 * Reads linked-service records from the MongoDB "linkedServices" collection and records the
 * results of connection tests on them. A detail view takes two queries: the service by id, then
 * the "datasets" collection for datasets whose Source equals that id. Test results overwrite
 * health, last-tested time and reason in one update.
 */
using Ixrito.DataFactory.Application.LinkedServices;
using MongoDB.Driver;

namespace Ixrito.DataFactory.Storage;

public sealed class MongoLinkedServiceStore : ILinkedServiceStore
{
    private readonly IMongoCollection<LinkedServiceDocument> _services;
    private readonly IMongoCollection<DatasetDocument> _datasets;

    public MongoLinkedServiceStore(FactoryDatabase database)
    {
        _services = database.Db.GetCollection<LinkedServiceDocument>("linkedServices");
        _datasets = database.Db.GetCollection<DatasetDocument>("datasets");
    }

    public async Task<IReadOnlyList<LinkedServiceSummary>> ListAsync(CancellationToken ct = default)
    {
        List<LinkedServiceDocument> docs = await _services
            .Find(Builders<LinkedServiceDocument>.Filter.Empty)
            .SortBy(s => s.Id)
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToSummary())];
    }

    public async Task<LinkedServiceDetail?> DetailAsync(string id, CancellationToken ct = default)
    {
        LinkedServiceDocument? doc =
            await _services.Find(s => s.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // An unknown id returns null before the dataset query runs.
        if (doc is null)
            return null;

        // Only dataset ids are projected, sorted by nothing, so their order follows the server's
        // natural order; a service with no datasets gets an empty list.
        List<string> used = await _datasets
            .Find(d => d.Source == id)
            .Project(d => d.Id)
            .ToListAsync(ct).ConfigureAwait(false);

        return doc.ToDetail(used);
    }

    public Task RecordTestAsync(string id, ServiceHealth health, string? reason, DateTimeOffset at,
        CancellationToken ct = default)
    {
        // There is no upsert, so an unknown id changes nothing and raises no error; a null reason
        // overwrites any stored reason with null.
        return _services.UpdateOneAsync(
            filter: s => s.Id == id,
            update: Builders<LinkedServiceDocument>.Update
                .Set(s => s.Health, health.ToString())
                .Set(s => s.LastTested, at.UtcDateTime)
                .Set(s => s.UnreachableReason, reason),
            cancellationToken: ct);
    }
}
