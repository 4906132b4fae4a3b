using Ixrito.DataFactory.Application.Datasets;
using MongoDB.Driver;

namespace Ixrito.DataFactory.Storage;

/// <summary>
/// The datasets a factory reads from and writes to, listed from the <c>datasets</c> collection; the pipelines
/// that use a dataset are found from the activities in the pipeline collection.
/// </summary>
public sealed class MongoDatasetStore : IDatasetStore
{
    private readonly FactoryDatabase _database;
    private readonly IMongoCollection<DatasetDocument> _datasets;
    private readonly IMongoCollection<PipelineDocument> _pipelines;

    public MongoDatasetStore(FactoryDatabase database)
    {
        _database = database;
        _datasets = database.Db.GetCollection<DatasetDocument>("datasets");
        _pipelines = database.Db.GetCollection<PipelineDocument>("pipelines");
    }

    public async Task<IReadOnlyList<DatasetSummary>> ListAsync(CancellationToken ct = default)
    {
        // Taken once so every summary in the list is measured against the same instant.
        var now = _database.Clock.GetUtcNow();
        var docs = await _datasets.Find(Builders<DatasetDocument>.Filter.Empty).SortBy(d => d.Id).ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToSummary(now))];
    }

    public async Task<DatasetDetail?> DetailAsync(string id, CancellationToken ct = default)
    {
        var doc = await _datasets.Find(d => d.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // The usage lookup runs only when the dataset exists, so a missing id costs one query.
        return doc is null ? null : doc.ToDetail(await UsedInAsync(id, ct).ConfigureAwait(false));
    }

    /// <summary>Every pipeline that touches the dataset as an activity's input or output.</summary>
    public async Task<IReadOnlyList<string>> UsedInAsync(string id, CancellationToken ct = default) =>
        await _pipelines.Find(p => p.Nodes.Any(n => n.InputDataset == id || n.OutputDataset == id)).Project(p => p.Id).ToListAsync(ct).ConfigureAwait(false);

    public async Task<bool> RecordWriteAsync(string id, DateTimeOffset at, CancellationToken ct = default)
    {
        // Stored as UTC so the comparison below against LastWrite is between like values; for
        // example, 10:00+02:00 is compared as 08:00Z.
        var when = at.UtcDateTime;
        // Only ever moves forward, so two runs completing out of order cannot leave a stale horizon behind.
        var result = await _datasets.UpdateOneAsync(
            d => d.Id == id && (d.LastWrite == null || d.LastWrite < when),
            Builders<DatasetDocument>.Update.Set(d => d.LastWrite, when), cancellationToken: ct).ConfigureAwait(false);
        // False when the dataset does not exist or already holds an equal or later write, for
        // example recording 08:00 over a stored 09:00.
        return result.ModifiedCount == 1;
    }
}
