/*
 * Reads and writes whole pipeline documents in the pipelines collection, serving both the listing
 * and detail port and the graph-editing port from the same documents. CreateAsync and SaveAsync
 * set IsDirty. DirtyAsync lists the ids that carry the flag, and PublishAllAsync clears it and
 * stamps the publish time, so a pipeline only shows up for publishing after it has been created or
 * saved. Reads map one document to a summary, detail or graph, and an unknown id gives null.
 */
using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.Pipelines;
using MongoDB.Driver;

namespace Ixrito.DataFactory.Storage;

/// <summary>The factory's pipelines, their activities and the dependencies between them — all one document each.</summary>
public sealed class MongoPipelineStore : IPipelineStore, IPipelineGraphStore
{
    /// <summary>
    /// Taken from the database, so publish stamps follow whatever TimeProvider the FactoryDatabase
    /// was given.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly IMongoCollection<PipelineDocument> _pipelines;

    public MongoPipelineStore(FactoryDatabase database)
    {
        _clock = database.Clock;
        _pipelines = database.Db.GetCollection<PipelineDocument>("pipelines");
    }

    public async Task<IReadOnlyList<PipelineSummary>> ListAsync(CancellationToken ct = default)
    {
        // Sorting by folder and then by id keeps the listing order stable between calls.
        var docs = await _pipelines.Find(Builders<PipelineDocument>.Filter.Empty).SortBy(p => p.Folder).ThenBy(p => p.Id).ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToSummary())];
    }

    public async Task<PipelineDetail?> DetailAsync(string id, CancellationToken ct = default)
    {
        var doc = await _pipelines.Find(p => p.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return doc?.ToDetail();
    }

    public async Task<PipelineGraph?> GraphAsync(string pipelineId, CancellationToken ct = default)
    {
        var doc = await _pipelines.Find(p => p.Id == pipelineId).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return doc?.ToGraph();
    }

    /// <summary>
    /// Projects to ids only, so the node and edge lists are not fetched.
    /// </summary>
    public async Task<IReadOnlyList<string>> DirtyAsync(CancellationToken ct = default) =>
        await _pipelines.Find(p => p.IsDirty).Project(p => p.Id).ToListAsync(ct).ConfigureAwait(false);

    /// <summary>Clear the dirty flag on every changed pipeline and stamp when it was published.</summary>
    public async Task<int> PublishAllAsync(CancellationToken ct = default)
    {
        // Only dirty pipelines match, so pipelines that are already published keep their earlier
        // LastPublishedAt. Every pipeline in one call gets the same timestamp, and the count
        // returned is what the update changed, for example 3 when three pipelines were dirty.
        var result = await _pipelines.UpdateManyAsync(p => p.IsDirty,
            Builders<PipelineDocument>.Update.Set(p => p.IsDirty, false).Set(p => p.LastPublishedAt, _clock.GetUtcNow().UtcDateTime), cancellationToken: ct).ConfigureAwait(false);
        return (int)result.ModifiedCount;
    }

    /// <summary>
    /// An id that matches nothing deletes nothing, and the result is not checked.
    /// </summary>
    public Task DeleteAsync(string id, CancellationToken ct = default) => _pipelines.DeleteOneAsync(p => p.Id == id, ct);

    /// <inheritdoc/>
    public async Task<PipelineSummary> CreateAsync(string id, string description, CancellationToken ct = default)
    {
        // A new pipeline starts paused, with a manual trigger, in folder "New", and marked dirty
        // so the next publish includes it. Its timeout is one hour, stored as ticks.
        var doc = new PipelineDocument
        {
            Id = id, Folder = "New", Description = description, Source = "—", Sink = "—", Trigger = "Manual",
            State = "Paused", IsDirty = true,
            Concurrency = 1, TimeoutTicks = TimeSpan.FromHours(1).Ticks,
        };
        // The returned summary is built from this in-memory document, not read back from the
        // collection.
        await _pipelines.InsertOneAsync(doc, cancellationToken: ct).ConfigureAwait(false);
        return doc.ToSummary();
    }

    /// <summary>
    /// Replaces the whole node and edge lists rather than merging them, and marks the pipeline
    /// dirty. If no pipeline has graph.PipelineId, nothing changes and no error is raised.
    /// </summary>
    public Task SaveAsync(PipelineGraph graph, CancellationToken ct = default) =>
        _pipelines.UpdateOneAsync(p => p.Id == graph.PipelineId,
            Builders<PipelineDocument>.Update
                .Set(p => p.Nodes, graph.Nodes.Select(ActivityNodeDocument.From).ToList())
                .Set(p => p.Edges, graph.Edges.Select(ActivityEdgeDocument.From).ToList())
                .Set(p => p.IsDirty, true),
            cancellationToken: ct);
}
