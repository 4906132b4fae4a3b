using Ixrito.DataFactory.Application.Alerts;

namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>Monitoring as an operation of the application layer: the store plus the clock, so a caller
/// never picks "today" by hand.</summary>
public sealed class MonitoringService(IMonitoringStore store, IAlertStore alerts)
{
    /// <summary>Every run this workspace knows.</summary>
    public Task<IReadOnlyList<RunSummary>> RunsAsync(CancellationToken ct = default) => store.RunsAsync(ct);

    /// <summary>The Home live feed — the latest run events (contract §3.1) derived from runs and alerts, newest first,
    /// each timestamped against the clock. The face of §3.1's "a scheduler goes through the same boundary": the
    /// same derivation the CLI's `--watch` prints.</summary>
    public async Task<IReadOnlyList<LiveEvent>> LiveAsync(CancellationToken ct = default)
    {
        // The clock is read before the runs and alerts, so events that land after this read can
        // come out with times later than the clock.
        var clock = await store.ClockAsync(ct).ConfigureAwait(false);
        var runs = await store.RunsAsync(ct).ConfigureAwait(false);
        var alertList = await alerts.ListAsync(ct).ConfigureAwait(false);
        return LiveFeed.Derive(runs, alertList, clock);
    }

    /// <summary>The freshness of each destination — "is my data fresh?" answered once, here.</summary>
    public Task<IReadOnlyList<DataFreshness>> FreshnessAsync(CancellationToken ct = default)
        => store.FreshnessAsync(ct);

    /// <summary>One run by id, or null. A transform run's member activities are among the runs
    /// (contract §4) — that is how a transform step's detail answers from the store.</summary>
    public Task<RunSummary?> RunAsync(string id, CancellationToken ct = default) => store.RunAsync(id, ct);

    /// <summary>A pipeline's runs, newest first.</summary>
    public async Task<IReadOnlyList<RunSummary>> RunsForAsync(string pipelineId, CancellationToken ct = default)
    {
        var runs = await store.RunsAsync(ct).ConfigureAwait(false);
        var mine = new List<RunSummary>();
        // Only this pipeline's runs, newest Started first; an unknown id yields an empty list, not
        // null.
        mine.AddRange(runs.Where(r => r.PipelineId == pipelineId).OrderByDescending(r => r.Started));
        return mine;
    }

    /// <summary>Home's monitoring strip, every figure derived (contract §3.1):
    /// <list type="bullet">
    ///   <item><description><b>pipeline executions</b> — the pipelines that ran on the
    ///   clock's day;</description></item>
    ///   <item><description><b>processed data</b> — the rows those pipelines moved;</description></item>
    ///   <item><description><b>services running</b> — how many of the known services answered a
    ///   health probe, out of the known total.</description></item>
    /// </list></summary>
    public async Task<MonitoringStrip> StripAsync(int servicesReachable, int servicesTotal, CancellationToken ct = default)
    {
        // The clock is read once and used for the day filter, so every figure below counts the
        // same set of runs.
        var clock = await store.ClockAsync(ct).ConfigureAwait(false);

        // Home's strip is a TODAY board (§3.1): executions and processed data are the clock's
        // day, the same day Runs defaults to — so no arithmetic on the clock's previous day.
        var yesterday = (await store.RunsAsync(ct).ConfigureAwait(false))
            .Where(r => r.Started.Date == clock.Date).ToArray();

        // RunsToday holds the clock's own day here, not the day before; Failures
        // counts only Failed runs, so cancelled runs are excluded.
        return new MonitoringStrip(
            RunsToday: yesterday.Length,
            RowsMoved: yesterday.Sum(r => r.RowsMoved),
            ServicesReachable: servicesReachable,
            ServicesTotal: servicesTotal,
            Failures: yesterday.Count(r => r.State == RunState.Failed));
    }

    /// <summary>The runs that happened after the workspace clock — the watch follow's cadence (contract §2/§9):
    /// the live monitor walks the runs that land during its window, not the ones already on the board.</summary>
    public async Task<IReadOnlyList<RunSummary>> RunsAfterClockAsync(CancellationToken ct = default)
    {
        var clock = await store.ClockAsync(ct).ConfigureAwait(false);
        var runs = await store.RunsAsync(ct).ConfigureAwait(false);
        var after = new List<RunSummary>();
        // Strictly after the clock: a run that started exactly at the clock is already on the
        // board and is left out.
        after.AddRange(runs.Where(r => r.Started > clock));
        return after;
    }
}
