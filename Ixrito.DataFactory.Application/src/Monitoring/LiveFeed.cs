/*
 * Builds a newest-first activity feed. Each run gives a start event, plus an end event when it has
 * an end time and a succeeded, failed or cancelled state. Each alert gives one event. Events after
 * the given clock are dropped, events at the same time are ordered by kind, and at most Take
 * events are returned.
 */
namespace Ixrito.DataFactory.Application.Monitoring;

using Ixrito.DataFactory.Application.Alerts;

public static class LiveFeed
{
    public const int Take = 100;

    public static IReadOnlyList<LiveEvent> Derive(IEnumerable<RunSummary> runs, IEnumerable<Alert> alerts, DateTimeOffset clock)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(alerts);

        var evs = new List<LiveEvent>();

        foreach (var run in runs)
        {
            evs.Add(new LiveEvent(run.Started, Starter(run), "started " + run.PipelineId, LiveEventKind.RunStarted, run.Id));
            // A run with no end time adds only its start event.
            if (run.Ended is not { } end) continue;

            switch (run.State)
            {
                case RunState.Succeeded:
                    evs.Add(new LiveEvent(end, run.PipelineId, $"succeeded, {run.RowsMoved:N0} rows", LiveEventKind.RunSucceeded, run.Id));
                    break;
                case RunState.Failed:
                    // Reports the activity after the last one done, capped at the total. Done 3 of
                    // 5 gives 4, and done 5 of 5 gives 5.
                    var step = Math.Min(run.ActivitiesDone + 1, Math.Max(run.ActivitiesTotal, 1));
                    evs.Add(new LiveEvent(end, run.PipelineId, $"failed at activity {step} of {run.ActivitiesTotal}", LiveEventKind.RunFailed, run.Id));
                    break;
                case RunState.Cancelled:
                    evs.Add(new LiveEvent(end, run.PipelineId, "cancelled", LiveEventKind.RunCancelled, run.Id));
                    break;
            }
        }

        foreach (var a in alerts)
            evs.Add(new LiveEvent(a.Raised, a.Target, a.Title, LiveEventKind.AlertRaised, a.Id));

        return evs
            .Where(e => e.At <= clock)
            .OrderByDescending(e => e.At)
            .ThenBy(e => e.Kind)
            .Take(Take)
            .ToArray();
    }

    /// <summary>
    /// Shows a "Manual" start as "You", and any other starter name as it is.
    /// </summary>
    static string Starter(RunSummary run) => run.StartedBy == "Manual" ? "You" : run.StartedBy;
}
