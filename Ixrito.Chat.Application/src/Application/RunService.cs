/*
 * Ends agent runs in the chat store: it stops one run on request, or marks as failed the runs that
 * RunnerReach.Abandoned picks out after the Silence window, and it calls the sync after saving.
 */
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

public sealed class RunService
{
    public static readonly TimeSpan Silence = TimeSpan.FromMinutes(10);

    private readonly IChatStore store;
    private readonly ISparkSync sync;
    private readonly TimeProvider clock;

    public RunService(IChatStore store, ISparkSync sync, TimeProvider clock)
    {
        this.store = store;
        this.sync = sync;
        this.clock = clock;
    }

    public async Task<bool> StopAsync(string runId, CancellationToken ct = default)
    {
        var run = (await store.ListRunsAsync(ct)).FirstOrDefault(r => r.Id == runId);
        // Returns false for an unknown id or for a run that is not Running, so a repeated stop
        // neither saves nor syncs.
        if (run is null || run.Status != AgentRunStatus.Running)
        {
            return false;
        }

        await store.SaveRunAsync(run.End(AgentRunStatus.Stopped, "stopped", clock.GetUtcNow().UtcDateTime, null), ct);
        await sync.SyncAsync(ct);
        return true;
    }

    public async Task<int> CloseAbandonedAsync(CancellationToken ct)
    {
        var now = clock.GetUtcNow().UtcDateTime;
        var abandoned = RunnerReach.Abandoned(await store.ListRunsAsync(ct), now, Silence);
        if (abandoned.Count == 0)
        {
            return 0;
        }

        foreach (var run in abandoned)
        {
            await store.SaveRunAsync(
                run.End(AgentRunStatus.Failed, "failed", now, "the runner stopped reporting"), ct);
        }

        // Sync runs once after all the saves, and the earlier zero-count return skips it when
        // nothing changed.
        await sync.SyncAsync(ct);
        return abandoned.Count;
    }
}
