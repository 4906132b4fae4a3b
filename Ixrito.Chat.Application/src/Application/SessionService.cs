using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// Renames and deletes saved chats and changes the folders linked to one. Every change is written
/// locally first, then handed to the remote.
/// </summary>
public sealed class SessionService
{
    private readonly IChatStore _store;
    private readonly ISparkSync _sync;
    private readonly TimeProvider _clock;

    public SessionService(IChatStore store, ISparkSync sync, TimeProvider clock)
    {
        _store = store;
        _sync = sync;
        _clock = clock;
    }

    /// <summary>
    /// Gives a chat a new title. A blank title, or an unknown session, changes nothing and returns
    /// null.
    /// </summary>
    public async Task<ChatSessionData?> RenameAsync(string sessionId, string title, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;
        return await UpdateAsync(sessionId, s => s with { Title = title.Trim() }, ct).ConfigureAwait(false);
    }

    /// <summary>Deletes a chat here, which leaves its tombstone, and then from the remote.</summary>
    public async Task DeleteAsync(string sessionId, CancellationToken ct = default)
    {
        await _store.DeleteSessionAsync(sessionId, ct).ConfigureAwait(false);
        await _sync.DeleteSessionRemoteAsync(sessionId, ct).ConfigureAwait(false);
    }

    /// <summary>Replaces the folders linked to a chat. Null for an unknown session.</summary>
    public Task<ChatSessionData?> SetFoldersAsync(string sessionId, IEnumerable<LinkedFolder> folders, CancellationToken ct = default)
    {
        var list = folders.ToList();
        return UpdateAsync(sessionId, s => s with { Folders = list }, ct);
    }

    /// <summary>
    /// Removes one linked folder from a chat. Null for an unknown session; a path that is not
    /// linked leaves the session as it was.
    /// </summary>
    public async Task<ChatSessionData?> UnlinkFolderAsync(string sessionId, string path, CancellationToken ct = default)
    {
        var session = await _store.LoadSessionAsync(sessionId, ct).ConfigureAwait(false);
        if (session is null) return null;
        if (!session.Folders.Any(f => f.Path == path)) return session;
        return await UpdateAsync(sessionId, s => s with { Folders = [.. s.Folders.Where(f => f.Path != path)] }, ct)
            .ConfigureAwait(false);
    }

    private async Task<ChatSessionData?> UpdateAsync(string sessionId, Func<ChatSessionData, ChatSessionData> change, CancellationToken ct)
    {
        var session = await _store.LoadSessionAsync(sessionId, ct).ConfigureAwait(false);
        if (session is null) return null;
        var updated = change(session) with { UpdatedUtc = _clock.GetUtcNow().UtcDateTime };
        await _store.SaveSessionAsync(updated, ct).ConfigureAwait(false);
        await _sync.SaveSessionRemoteAsync(updated, ct).ConfigureAwait(false);
        return updated;
    }
}
