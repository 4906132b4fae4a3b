using System.IO;
using System.Text.Json;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// Data and storage maintenance behind the settings page: resetting preferences and
/// exporting every conversation as JSON.
/// </summary>
public sealed class SettingsMaintenanceService
{
    private readonly IChatStore _store;
    private readonly TimeProvider _clock;

    public SettingsMaintenanceService(IChatStore store, TimeProvider clock)
    {
        _store = store;
        _clock = clock;
    }

    /// <summary>
    /// The preferences after "Reset chat preferences": back to <see cref="ChatSettingsData"/>
    /// defaults, with the account list and the signed-in account left alone —
    /// resetting appearance must not sign anyone out.
    /// </summary>
    public static ChatSettingsData Reset(ChatSettingsData current, DateTime nowUtc) => new("", "")
    {
        Accounts = current.Accounts,
        ActiveAccountId = current.ActiveAccountId,
        UpdatedUtc = nowUtc,
    };

    /// <summary>Deletes every cached attachment on disk; returns bytes freed.</summary>
    public static long ClearAttachmentCache(string dataDir)
    {
        // Only the attachments folder under the data directory is touched; a missing folder frees
        // nothing.
        var root = Path.Combine(dataDir, "attachments");
        if (!Directory.Exists(root))
        {
            return 0;
        }
        long freed = 0;
        // Each file's size is read before it is deleted so the total reflects what was removed.
        // Subdirectories remain, and a failure on one file stops the loop with earlier files
        // already gone.
        foreach (var path in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            freed += new FileInfo(path).Length;
            File.Delete(path);
        }
        return freed;
    }

    /// <summary>
    /// Writes every conversation as one JSON document; returns the session count.
    /// Goes to whatever path the caller chose — the save dialog decides it, so this
    /// never silently writes into the data folder.
    /// </summary>
    public async Task<int> ExportSessionsAsync(string path, CancellationToken ct)
    {
        // Sessions listed but not loadable, for example removed between listing and loading, are
        // skipped, so the count can be lower than the header count.
        var headers = await _store.ListSessionsAsync(ct);
        var sessions = new List<ChatSessionData>(headers.Count);
        foreach (var header in headers)
        {
            var session = await _store.LoadSessionAsync(header.Id, ct);
            if (session is not null)
            {
                sessions.Add(session);
            }
        }
        // The count is taken from sessions actually loaded, matching the returned value and the
        // array length in the file.
        var export = new
        {
            exportedUtc = _clock.GetUtcNow().UtcDateTime,
            sessionCount = sessions.Count,
            sessions,
        };
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(export, new JsonSerializerOptions
        {
            WriteIndented = true,
        }), ct);
        return sessions.Count;
    }
}
