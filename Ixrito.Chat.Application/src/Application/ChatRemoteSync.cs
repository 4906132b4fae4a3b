using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>Reconciles a local <see cref="IChatStore"/> with an optional remote one.
/// The remote is opened lazily at first use, then cached.</summary>
/// <remarks>
/// The remote opener is injected, so this owner only decides when it is called; a
/// <see cref="Forget"/> drops the cached remote so the next <see cref="Remote"/> call reopens it.
/// </remarks>
public sealed class ChatRemoteSync
{
    private readonly IChatStore local;
    private readonly bool remoteEnabled;
    private readonly Func<IChatStore> openRemote;
    private readonly Action<string> log;
    private readonly object _gate = new();
    private IChatStore _remote;

    public ChatRemoteSync(IChatStore local, bool remoteEnabled, Func<IChatStore> openRemote, Action<string> log = null)
    {
        this.local = local;
        this.remoteEnabled = remoteEnabled;
        this.openRemote = openRemote;
        this.log = log;
    }

    // Open, then remember. One lock for check-and-open: an UNLOCKED check would let two passes
    // both see null and both run the opener, returning different stores for the same answer.
    public IChatStore Remote()
    {
        // With the remote disabled the opener is never invoked and sync is skipped.
        if (!remoteEnabled) return null;
        // A null result from the opener is not cached as a store, so the next call tries again.
        lock (_gate) return _remote ??= openRemote?.Invoke();
    }

    /// <summary>Drop the cached remote so the next <see cref="Remote"/> call opens it anew.</summary>
    public void Forget() { lock (_gate) _remote = null; }

    /// <summary>Best-effort reconcile of <c>local</c> against the opened remote. Unreachable
    /// remote → one log line and null, never a throw; the cached remote is dropped.</summary>
    public async Task<ChatSyncResult> SyncAsync(CancellationToken ct)
    {
        var remote = Remote();
        if (remote is null) return null;
        try
        {
            // ConfigureAwait(false): nothing after the await needs the caller's context.
            var result = await ChatSync.SyncAsync(local, remote, ct).ConfigureAwait(false);
            if (result.ChangedAnything) log?.Invoke($"ixrito-chat: synced ({result.Pushed} up, {result.Pulled} down)");
            return result;
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, so the message text stays out of the log.
            log?.Invoke($"ixrito-chat: Spark unreachable, staying local ({ex.GetType().Name})");
            // Forget runs only on failure; a successful store stays cached across calls.
            Forget();   // don't cache a broken connection — the next call reopens
            return null;
        }
    }
}
