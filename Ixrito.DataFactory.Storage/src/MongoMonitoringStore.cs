using Ixrito.DataFactory.Application.Monitoring;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.DataFactory.Storage;

/// <summary>The Mongo monitoring store.</summary>
public sealed class MongoMonitoringStore : IMonitoringStore
{
    private readonly FactoryDatabase _database;
    private readonly IMongoCollection<RunDocument> _runs;
    private readonly IMongoCollection<DatasetDocument> _datasets;
    private readonly IMongoCollection<PipelineDocument> _pipelines;

    /// <summary>A store over the collections on the connection it is given.</summary>
    public MongoMonitoringStore(FactoryDatabase database)
    {
        _database = database;
        _runs = database.Db.GetCollection<RunDocument>(Collections.Runs);
        _datasets = database.Db.GetCollection<DatasetDocument>(Collections.Datasets);
        _pipelines = database.Db.GetCollection<PipelineDocument>(Collections.Pipelines);
    }

    /// <inheritdoc />
    public Task<DateTimeOffset> ClockAsync(CancellationToken ct = default) => Task.FromResult(_database.Clock.GetUtcNow());

    /// <inheritdoc />
    public async Task<IReadOnlyList<RunSummary>> RunsAsync(CancellationToken ct = default)
    {
        // Sorts newest first by Started and caps the list at 200 runs, so older runs never appear
        // here.
        var runs = await _runs.Find(FilterDefinition<RunDocument>.Empty).SortByDescending(r => r.Started).Limit(200).ToListAsync(ct)
            .ConfigureAwait(false);
        return [.. runs.Select(d => d.ToDomain())];
    }

    /// <inheritdoc />
    public async Task<RunSummary?> RunAsync(string id, CancellationToken ct = default)
    {
        // Yields null when no run has this id.
        var run = await _runs.Find(r => r.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return run?.ToDomain();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DataFreshness>> FreshnessAsync(CancellationToken ct = default)
    {
        var now = _database.Clock.GetUtcNow();
        var datasets = await _datasets.Find(FilterDefinition<DatasetDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        // Datasets with a zero or negative cadence are skipped. Age is now minus the last write,
        // with the stored value tagged as UTC. For example, a last write at 08:00 UTC read at
        // 10:30 gives 2h30m. A dataset never written gets TimeSpan.MaxValue, so it reads as stale
        // against any cadence.
        return [.. datasets
            .Where(d => d.CadenceTicks > 0)
            .Select(d => new DataFreshness(
                d.Id,
                d.LastWrite is { } last ? now - new DateTimeOffset(DateTime.SpecifyKind(last, DateTimeKind.Utc)) : TimeSpan.MaxValue,
                TimeSpan.FromTicks(d.CadenceTicks)))];
    }

    /// <inheritdoc />
    public async Task<RunSummary> TriggerAsync(string pipelineId, string startedBy, RunWindow? window = null, CancellationToken ct = default)
    {
        var now = _database.Clock.GetUtcNow();
        // An unknown pipeline id throws before any run is inserted.
        var pipeline = await _pipelines.Find(p => p.Id == pipelineId).FirstOrDefaultAsync(ct).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"No pipeline {pipelineId}.");
        // The total is fixed from the pipeline's node count at trigger time, and both window
        // bounds stay null when no window is passed.
        var run = new RunDocument
        {
            Id = ObjectId.GenerateNewId().ToString(), PipelineId = pipelineId,
            State = RunState.Running.ToString(), Started = now.UtcDateTime,
            ActivitiesDone = 0, ActivitiesTotal = pipeline.Nodes.Count, StartedBy = startedBy,
            WindowStart = window?.Start.UtcDateTime, WindowEnd = window?.End.UtcDateTime,
        };
        await _runs.InsertOneAsync(run, cancellationToken: ct).ConfigureAwait(false);
        return run.ToDomain();
    }

    /// <inheritdoc />
    public async Task CompleteRunAsync(string runId, RunState state, int activitiesDone, long rowsMoved, string? error, CancellationToken ct = default)
    {
        // Running is rejected because the update below would leave the run looking unfinished.
        if (state == RunState.Running)
        {
            throw new ArgumentException("A run is completed to a terminal state, never to Running.", nameof(state));
        }

        var now = _database.Clock.GetUtcNow();
        // The filter also requires State to be Running, so a missing or already finished run
        // matches nothing, raises no error, and the discarded result hides that.
        _ = await _runs.UpdateOneAsync(
            r => r.Id == runId && r.State == RunState.Running.ToString(),
            Builders<RunDocument>.Update
                .Set(r => r.State, state.ToString()).Set(r => r.Ended, now.UtcDateTime)
                .Set(r => r.ActivitiesDone, activitiesDone).Set(r => r.RowsMoved, rowsMoved)
                .Set(r => r.Error, error), cancellationToken: ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<MonitoringStrip> StripAsync(CancellationToken ct = default)
    {
        var now = _database.Clock.GetUtcNow();
        // The start of the current UTC day, so a call at 14:20 UTC counts runs started since 00:00
        // of that day.
        var since = now.UtcDateTime.Date;
        var today = await _runs.Find(r => r.Started >= since).ToListAsync(ct).ConfigureAwait(false);
        var services = await _database.Db.GetCollection<LinkedServiceDocument>(Collections.LinkedServices).Find(FilterDefinition<LinkedServiceDocument>.Empty).ToListAsync(ct)
            .ConfigureAwait(false);
        // Rows are summed over all of today's runs, still running ones included. A service counts
        // as reachable only when its Health is exactly "Reachable".
        return new MonitoringStrip(
            RunsToday: today.Count, RowsMoved: today.Sum(r => r.RowsMoved),
            ServicesReachable: services.Count(s => s.Health == "Reachable"), ServicesTotal: services.Count,
            Failures: today.Count(r => r.State == RunState.Failed.ToString()));
    }
}
