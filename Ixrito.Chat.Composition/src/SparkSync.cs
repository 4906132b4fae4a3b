using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Composition;

/// <summary>
/// The app's adapter from the SparkDb controls to the Chat-native remote seam.
/// A <see cref="ChatRemoteSync"/> mirror is always safe to construct, so the rule
/// it cannot enforce for itself (Spark stays the safety net until every write
/// goes through RemoteSyncs) lives on the caller.
/// </summary>
internal sealed class SparkSync(ChatRemoteSync remote) : ISparkSync
{
    /// <summary>
    /// Sync errors are not caught here; only the per-item pushes below are best effort.
    /// </summary>
    public Task SyncAsync(CancellationToken ct) => remote.SyncAsync(ct);
    public Task DeleteAgentRemoteAsync(string agentId, CancellationToken ct)
        => BestEffort(spark => spark.DeleteAgentAsync(agentId, ct));
    public Task SaveSessionRemoteAsync(ChatSessionData session, CancellationToken ct)
        => BestEffort(spark => spark.SaveSessionAsync(session, ct));
    public Task DeleteSessionRemoteAsync(string sessionId, CancellationToken ct)
        => BestEffort(spark => spark.DeleteSessionAsync(sessionId, ct));
    public Task DeleteProjectRemoteAsync(string projectId, CancellationToken ct)
        => BestEffort(spark => spark.DeleteProjectAsync(projectId, ct));

    private async Task BestEffort(Func<IChatStore, Task> push)
    {
        // Also the whole of the "is there a remote at all" test: null means Standalone,
        // so there is nothing to push to and nothing to swallow either.
        var spark = remote.Remote();
        if (spark is null)
        {
            return;
        }

        try
        {
            // Any failure of the remote push is swallowed, so local saves and deletes never fail
            // because of the mirror.
            await push(spark);
        }
        catch (Exception)
        {
            // Back to local: the next edit, or a reconnect, re-attempts the whole mirror.
            remote.Forget();
        }
    }
}
