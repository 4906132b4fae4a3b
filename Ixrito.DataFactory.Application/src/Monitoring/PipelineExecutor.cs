using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.Datasets;

namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>Runs a pipeline — the roadmap's pipeline-execution worker shape (runnable checklist §8). It loads the
/// pipeline's graph, orders the activity bodies (contract §3.7 — "activity bodies run in order per
/// pipeline"), and runs each through an activity runtime, completing the run exactly once — succeeded,
/// failed, or cancelled. The runtime is injected; this verb wires the no-runtime seam
/// (<see cref="NoActivityRuntime"/>) until sharing a Storage Queue exists as a building blueprint.</summary>
public sealed class PipelineExecutor(IPipelineGraphStore graphs, IMonitoringStore runs, IActivityRunner runner,
    IDatasetStore? datasets = null)
{
    /// <summary>Executes the run; returns its final completion. Never throws for a run that ran and
    /// failed, or that the runtime is not there to run — both come back as a completion the caller
    /// renders (roadmap §7).</summary>
    public async Task<RunCompletion> ExecuteAsync(RunSummary run, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        var graph = await graphs.GraphAsync(run.PipelineId, ct).ConfigureAwait(false);
        if (graph is null)
            return await CompleteAsync(run, RunState.Failed, 0, 0,
                $"{run.PipelineId} has no activities to run.", ct).ConfigureAwait(false);

        // A conditional edge is unrunnable today — the ConditionalRunWitness invariant: whichever
        // branch ran first would stand in for the decision while the tool drew the other path
        // feeding the same body. Refuse naming the edge, never simulate (roadmap §7).
        var conditional = graph.Edges.FirstOrDefault(e => e.Branch is not null);
        // Checked before ordering, so a graph with both a branch and a cycle is reported by its
        // conditional edge.
        if (conditional is not null)
            return await CompleteAsync(run, RunState.Failed, 0, 0,
                $"Conditional edge {conditional.FromId} → {conditional.ToId} (\"{conditional.Branch}\") cannot be evaluated yet; nothing ran.",
                ct).ConfigureAwait(false);

        var ordered = Order(graph);
        if (ordered is null)
            return await CompleteAsync(run, RunState.Failed, 0, 0,
                $"{run.PipelineId}'s graph has a cycle; nothing ran.", ct).ConfigureAwait(false);

        var done = 0;
        long rows = 0;
        foreach (var activity in ordered)
        {
            try
            {
                // Only after RunAsync returns are rows added and done incremented, so a throwing
                // activity adds neither.
                var outcome = await runner.RunAsync(graph, activity, ct).ConfigureAwait(false);
                rows += outcome.RowsWritten;
                done++;

                // §3.6: a finishing producer activity records its write — the output dataset's
                // freshness now reads this real write.
                if (datasets is not null
                    && activity.OutputDataset is { Length: > 0 } written)
                    await datasets.RecordWriteAsync(written, await runs.ClockAsync(ct).ConfigureAwait(false), ct)
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // CancellationToken.None is used so recording the cancellation is not itself
                // cancelled by the token that ended the run.
                return await CompleteAsync(run, RunState.Cancelled, done, rows,
                    $"Cancelled before {activity.Title} finished.", CancellationToken.None).ConfigureAwait(false);
            }
            catch (ActivityRuntimeUnavailableException ex)
            {
                // The runtime says why; the run is failed as the runtime reports it and nothing is
                // simulated (roadmap §7). Runtime-unavailable is a different workspace state and
                // a different recovery step than an input that broke — the completion carries the
                // distinction so the caller points where it did not before (§7).
                return await CompleteAsync(run, RunState.Failed, done, rows,
                    $"{activity.Title} did not run: {ex.Message}", runtimeUnavailable: true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any other exception, including a cancellation not raised by ct, ends the run as
                // Failed with the rows and count reached so far.
                return await CompleteAsync(run, RunState.Failed, done, rows,
                    $"{activity.Title} failed: {ex.Message}").ConfigureAwait(false);
            }
        }

        return await CompleteAsync(run, RunState.Succeeded, done, rows, null).ConfigureAwait(false);
    }

    private async Task<RunCompletion> CompleteAsync(RunSummary run, RunState state, int done, long rows, string? error,
        CancellationToken ct = default, bool runtimeUnavailable = false)
    {
        // The store is told first, then the completion is returned; if the store write throws,
        // ExecuteAsync throws too.
        await runs.CompleteRunAsync(run.Id, state, done, rows, error, ct).ConfigureAwait(false);
        return new RunCompletion(state, error, runtimeUnavailable);
    }

    /// <summary>Activity bodies in execution order — Kahn's topological sort over the pipeline's edges.
    /// Returns null when the graph has a cycle (a pipeline is forward-only, contract §3.6). Ties run in
    /// the graph's node order, so a pipeline always runs the same way.</summary>
    public static IReadOnlyList<ActivityNode>? Order(PipelineGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        var known = graph.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Edges naming a node absent from the graph are dropped, so they neither block nor count
        // toward ordering.
        var edges = graph.Edges.Where(e => known.Contains(e.FromId) && known.Contains(e.ToId)).ToList();
        var incoming = graph.Nodes.ToDictionary(
            n => n.Id, n => edges.Count(e => e.ToId == n.Id), StringComparer.Ordinal);

        var ordered = new List<ActivityNode>(graph.Nodes.Count);
        var remaining = graph.Nodes.ToList();
        while (remaining.Count > 0)
        {
            // The first zero-indegree node in list order is taken, which keeps ties in the graph's
            // node order. Example: A→C with nodes A, B, C gives A, B, C.
            var next = remaining.FirstOrDefault(n => incoming[n.Id] == 0);
            // Nodes left but none at zero incoming edges means every remaining node waits on
            // another, so the graph has a cycle.
            if (next is null) return null; // no node without a predecessor left — a cycle

            remaining.Remove(next);
            ordered.Add(next);
            foreach (var edge in edges.Where(e => e.FromId == next.Id))
                incoming[edge.ToId]--;
        }

        return ordered;
    }
}
