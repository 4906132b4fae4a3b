using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Composition;

/// <summary>
/// Stores an edited session: here first, then on the remote — a remote that fails never fails
/// the local save (the mirror catches up on the next sync).
/// </summary>
public static class ChatSessionPersistence
{
    public static async Task SaveAsync(ISparkSync remote, ChatSessionData session, string chatDir, Func<Task> saveLocal)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The chat directory holds the local copy; without one there is nowhere to keep it.
        Directory.CreateDirectory(chatDir);
        await saveLocal().ConfigureAwait(false);
        await remote.SaveSessionRemoteAsync(session, CancellationToken.None).ConfigureAwait(false);
    }
}
