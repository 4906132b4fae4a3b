/*
 * Reconciles two chat stores in one pass, with the side holding the newer UpdatedUtc winning each
 * record. Tombstones from both stores are merged first, giving a map from "kind:id" to deletion
 * time. Every later step consults that map through Dead, so a record deleted on one side is not
 * pushed back from the other. Sessions, the settings document and the project, agent, runner and
 * workflow catalogs are then reconciled in turn. Expired tombstones are purged from both stores
 * last, and the counts come back as a ChatSyncResult.
 */
namespace Ixrito.Chat.Storage;

/// <summary>
/// ChatSync звіряє два сховища чату за
/// <see cref="ChatSessionHeader.UpdatedUtc"/>: новіший запис переважає,
/// а надгробки видаляють записи з обох боків.
/// Чиста логіка поверх <see cref="IChatStore"/>.
/// </summary>
public static class ChatSync
{
    /// <summary>
    /// Звіряє надгробки, сесії, налаштування і каталоги (проєкти, агенти,
    /// виконавці, воркфлови) між <paramref name="local"/> і
    /// <paramref name="remote"/>; прострочені надгробки прибирає з обох.
    /// Повертає лічильники перенесених і видалених записів.
    /// </summary>
    public static async Task<ChatSyncResult> SyncAsync(IChatStore local,
        IChatStore remote, CancellationToken ct, DateTime? nowUtc = null)
    {
        // 1) Надгробки — перші, щоб видалене не повернулося з іншого сховища.
        var dead = await MergeTombstonesAsync(local, remote, ct).ConfigureAwait(false);
        // Counts deletions from both stores: sessions here, with the catalog deletions added
        // further down.
        var tombstoned = 0;

        // ToDictionary throws if a store lists the same session Id twice, which aborts the whole
        // sync before anything is copied.
        var localSessions = (await local.ListSessionsAsync(ct).ConfigureAwait(false))
            .ToDictionary(h => h.Id);
        var remoteSessions = (await remote.ListSessionsAsync(ct).ConfigureAwait(false))
            .ToDictionary(h => h.Id);

        var pushed = 0;
        var pulled = 0;

        // push: локальна сесія, якої немає віддалено або яка новіша.
        foreach (var (id, h) in localSessions)
        {
            // The tombstone check comes before the timestamp comparison. With a deletion at 10:00,
            // a local header updated at 09:00 is deleted, while one updated at 11:00 survives and
            // can be pushed.
            if (Dead(dead, "session", id, h.UpdatedUtc))
            {
                // Поховану сесію видаляємо, не воскрешаємо.
                await local.DeleteSessionAsync(id, ct).ConfigureAwait(false);
                tombstoned++;
                continue;
            }
            // rh stays null when the remote listing has no such Id, which the next line treats as
            // a push.
            remoteSessions.TryGetValue(id, out var rh);
            // The comparison is strict, so equal timestamps copy nothing, even if the two sides'
            // contents differ.
            if (rh is null || h.UpdatedUtc > rh.UpdatedUtc)
            {
                var data = await local.LoadSessionAsync(id, ct).ConfigureAwait(false);
                // A listed session whose data loads as null is skipped without being counted.
                if (data is null) continue;
                await remote.SaveSessionAsync(data, ct).ConfigureAwait(false);
                pushed++;
            }
        }

        // pull: віддалена сесія, якої немає локально або яка новіша.
        foreach (var (id, h) in remoteSessions)
        {
            // This loop reads the remote snapshot taken before the push loop. A session pushed
            // just now still shows its older remote header here, so it compares as not newer and
            // is not pulled back.
            if (Dead(dead, "session", id, h.UpdatedUtc))
            {
                // The same tombstone rule deletes the remote copy, so a buried session disappears
                // from both sides in one run.
                await remote.DeleteSessionAsync(id, ct).ConfigureAwait(false);
                tombstoned++;
                continue;
            }
            // Looks the Id up in the local snapshot; sessions deleted locally in the push loop are
            // still present in it.
            localSessions.TryGetValue(id, out var lh);
            if (lh is null || h.UpdatedUtc > lh.UpdatedUtc)
            {
                var data = await remote.LoadSessionAsync(id, ct).ConfigureAwait(false);
                if (data is null) continue;
                await local.SaveSessionAsync(data, ct).ConfigureAwait(false);
                pulled++;
            }
        }

        // Налаштування (окремий документ): найсвіжіший переважає.
        var settingsMoved = await SyncSettingsAsync(local, remote, ct)
            .ConfigureAwait(false);

        // Каталоги: проєкти, агенти, виконавці й воркфлови — той самий принцип.
        var (projectsMoved, projectsTombstoned) =
            await SyncProjectsAsync(local, remote, dead, ct).ConfigureAwait(false);
        // Each catalog is reconciled against the same dead map; the kind prefix ("project",
        // "agent", "runner", "workflow") keeps equal Ids of different kinds from matching each
        // other's tombstones.
        var (agentsMoved, agentsTombstoned) =
            await SyncAgentsAsync(local, remote, dead, ct).ConfigureAwait(false);
        var (runnersMoved, runnersTombstoned) =
            await SyncRunnersAsync(local, remote, dead, ct).ConfigureAwait(false);
        var (workflowsMoved, workflowTombstoned) =
            await SyncWorkflowsAsync(local, remote, dead, ct).ConfigureAwait(false);
        // Catalog deletions join the session deletions in one total.
        tombstoned += projectsTombstoned + agentsTombstoned + runnersTombstoned + workflowTombstoned;

        // 3) Прибірка протухлих надгробків з обох сховищ.
        var cutoff = (nowUtc ?? DateTime.UtcNow) - ChatTombstone.Retention;
        await local.PurgeTombstonesAsync(cutoff, ct).ConfigureAwait(false);
        await remote.PurgeTombstonesAsync(cutoff, ct).ConfigureAwait(false);

        // The four catalog move counts are summed into a single figure.
        return new ChatSyncResult(pushed, pulled, settingsMoved,
            projectsMoved + agentsMoved + runnersMoved + workflowsMoved, tombstoned);
    }

    /// <summary>
    /// Зводить надгробки обох сховищ (для кожного ключа переважає пізніший
    /// DeletedUtc), дописує кожному сховищу відсутні чи старіші й повертає
    /// ключ → час видалення.
    /// </summary>
    private static async Task<Dictionary<string, DateTime>> MergeTombstonesAsync(
        IChatStore local, IChatStore remote, CancellationToken ct)
    {
        // Tombstones are keyed by Key; a duplicate key in either listing makes ToDictionary throw.
        var mine = (await local.ListTombstonesAsync(ct).ConfigureAwait(false))
            .ToDictionary(t => t.Key);
        var theirs = (await remote.ListTombstonesAsync(ct).ConfigureAwait(false))
            .ToDictionary(t => t.Key);

        // Starts from the local set, and the strict comparison below keeps the local tombstone
        // when both DeletedUtc values are equal.
        var merged = new Dictionary<string, ChatTombstone>(mine);
        foreach (var (key, tombstone) in theirs)
        {
            // Example: "session:a" deleted locally at 10:00 and remotely at 11:00 merges to the
            // remote tombstone at 11:00.
            if (!merged.TryGetValue(key, out var cur)
                || tombstone.DeletedUtc > cur.DeletedUtc)
            {
                merged[key] = tombstone;
            }
        }
        // Дописуємо кожному сховищу те, чого йому бракує.
        foreach (var (key, tombstone) in merged)
        {
            // A store is written only when its tombstone is missing or older, so equal entries are
            // not rewritten.
            if (!mine.TryGetValue(key, out var localCur)
                || localCur.DeletedUtc < tombstone.DeletedUtc)
            {
                await local.SaveTombstoneAsync(tombstone, ct).ConfigureAwait(false);
            }
            if (!theirs.TryGetValue(key, out var remoteCur)
                || remoteCur.DeletedUtc < tombstone.DeletedUtc)
            {
                await remote.SaveTombstoneAsync(tombstone, ct).ConfigureAwait(false);
            }
        }
        // Only the deletion times are kept; Dead looks them up with keys built as kind + ":" + id.
        return merged.ToDictionary(kv => kv.Key, kv => kv.Value.DeletedUtc);
    }

    /// <summary>Чи поховано запис не раніше за його останню зміну.</summary>
    private static bool Dead(IReadOnlyDictionary<string, DateTime> dead,
        string kind, string id, DateTime updatedUtc)
        => dead.TryGetValue(kind + ":" + id, out var at) && at >= updatedUtc;

    /// <summary>Симетричний звір каталогу проєктів.</summary>
    private static async Task<(int moved, int tombstoned)> SyncProjectsAsync(
        IChatStore local, IChatStore remote, Dictionary<string, DateTime> dead,
        CancellationToken ct)
    {
        var mine = (await local.ListProjectsAsync(ct).ConfigureAwait(false))
            .ToDictionary(p => p.Id);
        var theirs = (await remote.ListProjectsAsync(ct).ConfigureAwait(false))
            .ToDictionary(p => p.Id);
        var moved = 0;
        var tombstoned = 0;

        foreach (var (id, p) in mine)
        {
            // Unlike the session loops, deletion and copying are exclusive branches, and a dead
            // local project is never compared with the remote one.
            if (Dead(dead, "project", id, p.UpdatedUtc))
            {
                await local.DeleteProjectAsync(id, ct).ConfigureAwait(false); tombstoned++;
            }
            else if (!theirs.TryGetValue(id, out var rp) || p.UpdatedUtc > rp.UpdatedUtc)
            {
                // The project object from the listing is saved directly, with no separate load
                // step as sessions have.
                await remote.SaveProjectAsync(p, ct).ConfigureAwait(false); moved++;
            }
        }
        // Uses the remote snapshot from before the first loop, so projects just saved remotely
        // compare equal and are not copied back.
        foreach (var (id, p) in theirs)
        {
            if (Dead(dead, "project", id, p.UpdatedUtc))
            {
                await remote.DeleteProjectAsync(id, ct).ConfigureAwait(false); tombstoned++;
            }
            else if (!mine.TryGetValue(id, out var lp) || p.UpdatedUtc > lp.UpdatedUtc)
            {
                // Copies only when the local side lacks the Id or holds an older UpdatedUtc.
                await local.SaveProjectAsync(p, ct).ConfigureAwait(false); moved++;
            }
        }
        return (moved, tombstoned);
    }

    /// <summary>Той самий звір для каталогу агентів.</summary>
    private static async Task<(int moved, int tombstoned)> SyncAgentsAsync(
        IChatStore local, IChatStore remote, Dictionary<string, DateTime> dead,
        CancellationToken ct)
    {
        // Same two-pass pattern as projects, with tombstone keys prefixed "agent:".
        var mine = (await local.ListAgentsAsync(ct).ConfigureAwait(false))
            .ToDictionary(a => a.Id);
        var theirs = (await remote.ListAgentsAsync(ct).ConfigureAwait(false))
            .ToDictionary(a => a.Id);
        var moved = 0;
        var tombstoned = 0;

        foreach (var (id, a) in mine)
        {
            if (Dead(dead, "agent", id, a.UpdatedUtc))
            {
                await local.DeleteAgentAsync(id, ct).ConfigureAwait(false); tombstoned++;
            }
            else if (!theirs.TryGetValue(id, out var ra) || a.UpdatedUtc > ra.UpdatedUtc)
            {
                await remote.SaveAgentAsync(a, ct).ConfigureAwait(false); moved++;
            }
        }
        foreach (var (id, a) in theirs)
        {
            if (Dead(dead, "agent", id, a.UpdatedUtc))
            {
                // Removes the remote agent when its tombstone is at or after its last change,
                // mirroring the local deletion above.
                await remote.DeleteAgentAsync(id, ct).ConfigureAwait(false); tombstoned++;
            }
            else if (!mine.TryGetValue(id, out var la) || a.UpdatedUtc > la.UpdatedUtc)
            {
                await local.SaveAgentAsync(a, ct).ConfigureAwait(false); moved++;
            }
        }
        return (moved, tombstoned);
    }

    /// <summary>Той самий звір для каталогу виконавців.</summary>
    private static async Task<(int moved, int tombstoned)> SyncRunnersAsync(
        IChatStore local, IChatStore remote, Dictionary<string, DateTime> dead,
        CancellationToken ct)
    {
        // Same two-pass pattern, with tombstone keys prefixed "runner:".
        var mine = (await local.ListRunnersAsync(ct).ConfigureAwait(false))
            .ToDictionary(r => r.Id);
        var theirs = (await remote.ListRunnersAsync(ct).ConfigureAwait(false))
            .ToDictionary(r => r.Id);
        var moved = 0;
        var tombstoned = 0;

        foreach (var (id, r) in mine)
        {
            if (Dead(dead, "runner", id, r.UpdatedUtc))
            {
                await local.DeleteRunnerAsync(id, ct).ConfigureAwait(false); tombstoned++;
            }
            else if (!theirs.TryGetValue(id, out var rr) || r.UpdatedUtc > rr.UpdatedUtc)
            {
                await remote.SaveRunnerAsync(r, ct).ConfigureAwait(false); moved++;
            }
        }
        foreach (var (id, r) in theirs)
        {
            if (Dead(dead, "runner", id, r.UpdatedUtc))
            {
                // A dead remote runner is deleted rather than pulled, even if no local copy
                // exists.
                await remote.DeleteRunnerAsync(id, ct).ConfigureAwait(false); tombstoned++;
            }
            else if (!mine.TryGetValue(id, out var lr) || r.UpdatedUtc > lr.UpdatedUtc)
            {
                await local.SaveRunnerAsync(r, ct).ConfigureAwait(false); moved++;
            }
        }
        return (moved, tombstoned);
    }

    /// <summary>
    /// Same two-pass reconciliation as projects, for workflows keyed "workflow:"; it returns the
    /// move and deletion counts.
    /// </summary>
    private static async Task<(int moved, int tombstoned)> SyncWorkflowsAsync(
        IChatStore local, IChatStore remote, Dictionary<string, DateTime> dead,
        CancellationToken ct)
    {
        var mine = (await local.ListWorkflowsAsync(ct).ConfigureAwait(false))
            .ToDictionary(w => w.Id);
        var theirs = (await remote.ListWorkflowsAsync(ct).ConfigureAwait(false))
            .ToDictionary(w => w.Id);
        var moved = 0;
        var tombstoned = 0;

        foreach (var (id, w) in mine)
        {
            if (Dead(dead, "workflow", id, w.UpdatedUtc))
            {
                await local.DeleteWorkflowAsync(id, ct).ConfigureAwait(false); tombstoned++;
            }
            else if (!theirs.TryGetValue(id, out var rw) || w.UpdatedUtc > rw.UpdatedUtc)
            {
                await remote.SaveWorkflowAsync(w, ct).ConfigureAwait(false); moved++;
            }
        }
        foreach (var (id, w) in theirs)
        {
            if (Dead(dead, "workflow", id, w.UpdatedUtc))
            {
                // Deletes the remote workflow under the same at-or-after rule used for the local
                // side.
                await remote.DeleteWorkflowAsync(id, ct).ConfigureAwait(false); tombstoned++;
            }
            else if (!mine.TryGetValue(id, out var lw) || w.UpdatedUtc > lw.UpdatedUtc)
            {
                await local.SaveWorkflowAsync(w, ct).ConfigureAwait(false); moved++;
            }
        }
        return (moved, tombstoned);
    }

    /// <summary>
    /// Синхронізує документ налаштувань: найсвіжіший UpdatedUtc переважає.
    /// Повертає, чи був перенесений документ.
    /// </summary>
    private static async Task<bool> SyncSettingsAsync(IChatStore local,
        IChatStore remote, CancellationToken ct)
    {
        // Either store may have no settings document, and each null case is handled below.
        var mine = await local.LoadSettingsAsync(ct).ConfigureAwait(false);
        var theirs = await remote.LoadSettingsAsync(ct).ConfigureAwait(false);

        // With no document on either side there is nothing to copy.
        if (mine is null && theirs is null) return false;

        // On this branch mine cannot be null, because the both-null case already returned. The
        // local copy is pushed when remote has none or local is strictly newer.
        if (theirs is null || (mine is not null && mine.UpdatedUtc > theirs.UpdatedUtc))
        {
            await remote.SaveSettingsAsync(mine!, ct).ConfigureAwait(false);
            return true;
        }
        // Pulls when local has none or remote is strictly newer. Equal timestamps fall through to
        // false and leave both documents untouched.
        if (mine is null || theirs.UpdatedUtc > mine.UpdatedUtc)
        {
            await local.SaveSettingsAsync(theirs, ct).ConfigureAwait(false);
            return true;
        }
        return false;
    }
}
