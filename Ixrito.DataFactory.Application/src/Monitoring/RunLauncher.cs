namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// Starts pipeline runs — by hand, from an agent or from a trigger — through one door: the store
/// records the run as Running, <see cref="RunStarted"/> is raised, and the run executes in the
/// background through the <see cref="PipelineExecutor"/>, which completes it exactly once.
/// </summary>
public sealed class RunLauncher(IMonitoringStore runs, PipelineExecutor executor)
{
    /// <summary>A run was recorded and is about to execute.</summary>
    public event Action<RunSummary>? RunStarted;

    /// <summary>A run reached its terminal state.</summary>
    public event Action<RunSummary, RunCompletion>? RunCompleted;

    /// <summary>
    /// Records a run of <paramref name="pipelineId"/> started by <paramref name="startedBy"/> (over
    /// <paramref name="window"/> when a trigger carries one) and sets it executing. Returns once the
    /// run is recorded; <see cref="StartedRun.Completion"/> completes when it ends. The token covers
    /// the start only: a started run is not cancelled with its caller.
    /// </summary>
    public async Task<StartedRun> StartAsync(string pipelineId, string startedBy, RunWindow? window = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipelineId);
        var run = await runs.TriggerAsync(pipelineId, startedBy, window, ct).ConfigureAwait(false);
        RunStarted?.Invoke(run);
        var completion = Task.Run(() => ExecuteAsync(run));
        return new StartedRun(run, completion);
    }

    private async Task<RunCompletion> ExecuteAsync(RunSummary run)
    {
        var completion = await executor.ExecuteAsync(run, CancellationToken.None).ConfigureAwait(false);
        RunCompleted?.Invoke(run, completion);
        return completion;
    }
}
