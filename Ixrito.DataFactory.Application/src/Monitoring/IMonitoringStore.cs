using Ixrito.DataFactory.Application.Datasets;

namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// Where runs are kept, together with dataset freshness.
/// </summary>
public interface IMonitoringStore
{
    /// <summary>
    /// The deployment's "now", against which relative times and freshness thresholds are computed.
    /// </summary>
    Task<DateTimeOffset> ClockAsync(CancellationToken ct = default);
    /// <summary>
    /// Relative times and freshness on these results are computed against ClockAsync, not the
    /// machine clock.
    /// </summary>
    Task<IReadOnlyList<RunSummary>> RunsAsync(CancellationToken ct = default);
    /// <summary>
    /// Freshness thresholds are measured from the deployment clock this store reports.
    /// </summary>
    Task<IReadOnlyList<DataFreshness>> FreshnessAsync(CancellationToken ct = default);
    /// <summary>
    /// Fetches one run by id, the same id CompleteRunAsync closes.
    /// </summary>
    Task<RunSummary> RunAsync(string id, CancellationToken ct = default);

    /// <summary>Start a run now, or plan it over a window.</summary>
    Task<RunSummary> TriggerAsync(string pipelineId, string startedBy, RunWindow? window = null,
                                  CancellationToken ct = default);

    /// <summary>Close a run: its state, activities done, rows moved and error.</summary>
    Task CompleteRunAsync(string runId, RunState state, int activitiesDone, long rowsMoved,
                          string? error, CancellationToken ct = default);
}
