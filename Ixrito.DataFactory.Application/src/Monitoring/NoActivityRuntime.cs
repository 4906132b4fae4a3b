using Ixrito.DataFactory.Application.Builder;

namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>The activity runtime is not in the system — so it runs nothing. The executor reports
/// such a run as <c>failed — the runtime is not in the system</c> and changes nothing; it never
/// simulates a success (roadmap §7).</summary>
public sealed class ActivityRuntimeUnavailableException(string message) : Exception(message);

/// <summary>The activity runtime waiting for the one thing it lacks. Sharing a Storage Queue is DECIDED
/// — at <c>/data-factory/storage/shared-queues</c> — but that does not build the queues, so
/// running here is still over. When the queues exist, this body posts the queue messages the
/// event-triggered pipelines are waiting for — the very messages the .NET function publisher posts
/// today (roadmap §8) — and a run becomes real.</summary>
public sealed class NoActivityRuntime : IActivityRunner
{
    /// <summary>The refusal to run. Every surface that asks — Runs, a pipeline's run command, the graph
    /// command and program blade — shows this exact sentence when it cannot move data (§7):
    /// the tool is mid-decision on the activity runtime (BL2), never an excuse for a lie.</summary>
    public const string Reason =
        "activity bodies cannot run yet — the activity runtime does not exist (AB#3243). Nothing is wrong with this pipeline.";

    /// <summary>
    /// Every call throws, so PipelineExecutor fails the run at its first activity with done = 0 and
    /// runtimeUnavailable set.
    /// </summary>
    public Task<ActivityOutcome> RunAsync(PipelineGraph graph, ActivityNode activity, CancellationToken ct = default)
        => throw new ActivityRuntimeUnavailableException(Reason);
}
