/*
 * Stores chat data as JSON files under one root directory: one file per item for sessions,
 * projects, agents, runs, runners, schedules and workflows, each kind in its own folder, plus a
 * single settings file and a single tombstone list. Every operation does synchronous file I/O and
 * returns an already-completed task, and the cancellation token is never consulted. List methods
 * read every *.json file in a folder, skip the ones that cannot be read, and sort the rest. Delete
 * methods remove the item's file and then record a tombstone through SaveTombstoneAsync. All
 * writes go through Write, and all per-item file names go through Safe.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixrito.Chat.Storage;

public sealed class LocalChatCache : IChatStore
{
    /// <summary>
    /// Base directory for everything below. The constructor does not create it; Write creates it on
    /// demand, together with any missing subfolder, on the first save.
    /// </summary>
    private string Root { get; }
    public LocalChatCache(string root) { Root = root; }

    /// <summary>
    /// Reads never create these folders, so a folder that does not exist yet lists as empty.
    /// </summary>
    private string SessionsDir => Path.Combine(Root, "sessions");
    private string ProjectsDir => Path.Combine(Root, "projects");
    private string AgentsDir => Path.Combine(Root, "agents");
    private string RunsDir => Path.Combine(Root, "runs");
    private string RunnersDir => Path.Combine(Root, "runners");
    private string SchedulesDir => Path.Combine(Root, "schedules");
    private string WorkflowsDir => Path.Combine(Root, "workflows");
    /// <summary>
    /// Settings and tombstones are single files directly under Root, and each save rewrites the
    /// whole file.
    /// </summary>
    private string SettingsPath => Path.Combine(Root, "settings.json");
    private string TombstonesPath => Path.Combine(Root, "tombstones.json");

    /// <summary>
    /// Builds headers by fully deserializing every session file, so listing costs one complete read
    /// per session. The newest UpdatedUtc comes first.
    /// </summary>
    public Task<IReadOnlyList<ChatSessionHeader>> ListSessionsAsync(CancellationToken ct)
    {
        var headers = new List<ChatSessionHeader>();
        if (Directory.Exists(SessionsDir))
        {
            foreach (var file in Directory.EnumerateFiles(SessionsDir, "*.json"))
            {
                var data = Read<ChatSessionData>(file);
                // Files that are missing, locked, unreadable or hold malformed JSON come back as
                // null from Read and are skipped, so one bad file does not fail the whole listing.
                if (data is null) continue;
                headers.Add(new ChatSessionHeader(data.Id, data.Title, data.UpdatedUtc, data.ProjectId)
                {
                    AgentIds = data.AgentIds,
                });
            }
        }
        return Task.FromResult<IReadOnlyList<ChatSessionHeader>>(
            headers.OrderByDescending(h => h.UpdatedUtc).ToList());
    }

    /// <summary>
    /// Returns null when no file exists for the id or the file cannot be parsed; it does not throw.
    /// </summary>
    public Task<ChatSessionData?> LoadSessionAsync(string id, CancellationToken ct)
        => Task.FromResult(Read<ChatSessionData>(SessionPath(id)));

    public Task SaveSessionAsync(ChatSessionData session, CancellationToken ct)
    {
        // Overwrites the whole file, so the last writer wins. The same id always maps to the same
        // file name through Safe.
        Write(SessionPath(session.Id), session);
        return Task.CompletedTask;
    }

    public Task DeleteSessionAsync(string id, CancellationToken ct)
    {
        // File.Delete does not throw for a file that does not exist, so deleting an unknown id
        // still records a tombstone.
        try { File.Delete(SessionPath(id)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The tombstone keeps the caller's raw id, not the file name produced by Safe.
        return SaveTombstoneAsync(new ChatTombstone("session", id, DateTime.UtcNow), ct);
    }

    public Task<ChatSettingsData?> LoadSettingsAsync(CancellationToken ct)
        => Task.FromResult(ChatSettingsSanitiser.SanitiseOrNull(
            Read<ChatSettingsData>(SettingsPath)));

    public Task SaveSettingsAsync(ChatSettingsData settings, CancellationToken ct)
    {
        Write(SettingsPath, settings);
        return Task.CompletedTask;
    }

    // ---------------- Projects ----------------

    public Task<IReadOnlyList<ChatProjectData>> ListProjectsAsync(CancellationToken ct)
    {
        var projects = new List<ChatProjectData>();
        if (Directory.Exists(ProjectsDir))
        {
            foreach (var file in Directory.EnumerateFiles(ProjectsDir, "*.json"))
            {
                var data = Read<ChatProjectData>(file);
                if (data is not null) projects.Add(data);
            }
        }
        return Task.FromResult<IReadOnlyList<ChatProjectData>>(
            projects.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public Task SaveProjectAsync(ChatProjectData project, CancellationToken ct)
    {
        Write(Path.Combine(ProjectsDir, Safe(project.Id) + ".json"), project);
        return Task.CompletedTask;
    }

    public Task DeleteProjectAsync(string id, CancellationToken ct)
    {
        // Failures from the delete itself are swallowed, and the tombstone is written either way.
        try { File.Delete(Path.Combine(ProjectsDir, Safe(id) + ".json")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return SaveTombstoneAsync(new ChatTombstone("project", id, DateTime.UtcNow), ct);
    }

    // ---------------- Agents ----------------

    public Task<IReadOnlyList<ChatAgentData>> ListAgentsAsync(CancellationToken ct)
    {
        var agents = new List<ChatAgentData>();
        if (Directory.Exists(AgentsDir))
        {
            foreach (var file in Directory.EnumerateFiles(AgentsDir, "*.json"))
            {
                var data = Read<ChatAgentData>(file);
                if (data is not null) agents.Add(data);
            }
        }
        return Task.FromResult<IReadOnlyList<ChatAgentData>>(
            agents.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public Task SaveAgentAsync(ChatAgentData agent, CancellationToken ct)
    {
        Write(Path.Combine(AgentsDir, Safe(agent.Id) + ".json"), agent);
        return Task.CompletedTask;
    }

    // ---------------- Runners ----------------

    public Task<IReadOnlyList<RunnerData>> ListRunnersAsync(CancellationToken ct)
    {
        var runners = new List<RunnerData>();
        if (Directory.Exists(RunnersDir))
        {
            foreach (var file in Directory.EnumerateFiles(RunnersDir, "*.json"))
            {
                var data = Read<RunnerData>(file);
                if (data is not null) runners.Add(data);
            }
        }
        return Task.FromResult<IReadOnlyList<RunnerData>>(
            runners.OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public Task SaveRunnerAsync(RunnerData runner, CancellationToken ct)
    {
        Write(Path.Combine(RunnersDir, Safe(runner.Id) + ".json"), runner);
        return Task.CompletedTask;
    }

    public Task DeleteRunnerAsync(string id, CancellationToken ct)
    {
        // Only IOException is caught here, so an UnauthorizedAccessException propagates and no
        // tombstone is written for that call.
        try { File.Delete(Path.Combine(RunnersDir, Safe(id) + ".json")); }
        catch (IOException) { }
        return SaveTombstoneAsync(new ChatTombstone("runner", id, DateTime.UtcNow), ct);
    }

    // ---------------- Schedules ----------------

    public Task<IReadOnlyList<ChatScheduleData>> ListSchedulesAsync(CancellationToken ct)
    {
        var schedules = new List<ChatScheduleData>();
        if (Directory.Exists(SchedulesDir))
        {
            foreach (var file in Directory.EnumerateFiles(SchedulesDir, "*.json"))
            {
                var data = Read<ChatScheduleData>(file);
                if (data is not null) schedules.Add(data);
            }
        }
        return Task.FromResult<IReadOnlyList<ChatScheduleData>>(
            schedules.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public Task SaveScheduleAsync(ChatScheduleData schedule, CancellationToken ct)
    {
        Write(Path.Combine(SchedulesDir, Safe(schedule.Id) + ".json"), schedule);
        return Task.CompletedTask;
    }

    public Task DeleteScheduleAsync(string id, CancellationToken ct)
    {
        try { File.Delete(Path.Combine(SchedulesDir, Safe(id) + ".json")); }
        catch (IOException) { }
        return SaveTombstoneAsync(new ChatTombstone("schedule", id, DateTime.UtcNow), ct);
    }

    // ---------------- Workflows ----------------

    public Task<IReadOnlyList<WorkflowData>> ListWorkflowsAsync(CancellationToken ct)
    {
        var workflows = new List<WorkflowData>();
        if (Directory.Exists(WorkflowsDir))
        {
            foreach (var file in Directory.EnumerateFiles(WorkflowsDir, "*.json"))
            {
                var data = Read<WorkflowData>(file);
                if (data is not null) workflows.Add(data);
            }
        }
        return Task.FromResult<IReadOnlyList<WorkflowData>>(
            workflows.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public Task SaveWorkflowAsync(WorkflowData workflow, CancellationToken ct)
    {
        Write(Path.Combine(WorkflowsDir, Safe(workflow.Id) + ".json"), workflow);
        return Task.CompletedTask;
    }

    public Task DeleteWorkflowAsync(string id, CancellationToken ct)
    {
        try { File.Delete(Path.Combine(WorkflowsDir, Safe(id) + ".json")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return SaveTombstoneAsync(new ChatTombstone("workflow", id, DateTime.UtcNow), ct);
    }

    // ---------------- Runs ----------------

    public Task<IReadOnlyList<AgentRunData>> ListRunsAsync(CancellationToken ct)
    {
        var runs = new List<AgentRunData>();
        if (Directory.Exists(RunsDir))
        {
            foreach (var file in Directory.EnumerateFiles(RunsDir, "*.json"))
            {
                var data = Read<AgentRunData>(file);
                if (data is not null) runs.Add(data);
            }
        }
        var sorted = new List<AgentRunData>();
        // Runs are ordered by StartedUtc with the newest first.
        sorted.AddRange(runs.OrderByDescending(r => r.StartedUtc));
        return Task.FromResult<IReadOnlyList<AgentRunData>>(sorted);
    }

    public Task SaveRunAsync(AgentRunData run, CancellationToken ct)
    {
        Write(Path.Combine(RunsDir, Safe(run.Id) + ".json"), run);
        return Task.CompletedTask;
    }

    public Task DeleteAgentAsync(string id, CancellationToken ct)
    {
        // Deletes from the agents folder and records an "agent" tombstone, the same pattern the
        // other kinds use.
        try { File.Delete(Path.Combine(AgentsDir, Safe(id) + ".json")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return SaveTombstoneAsync(new ChatTombstone("agent", id, DateTime.UtcNow), ct);
    }

    // ---------------- Tombstones ----------------

    public Task<IReadOnlyList<ChatTombstone>> ListTombstonesAsync(CancellationToken ct)
    {
        // A missing or unreadable tombstone file gives an empty list, the same as having no
        // tombstones.
        var list = Read<List<ChatTombstone>>(TombstonesPath) ?? new List<ChatTombstone>();
        return Task.FromResult<IReadOnlyList<ChatTombstone>>(list);
    }

    public Task SaveTombstoneAsync(ChatTombstone tombstone, CancellationToken ct)
    {
        // Read-modify-write of the whole list. Every save reparses the file and, when it changes,
        // writes it back whole.
        var list = Read<List<ChatTombstone>>(TombstonesPath) ?? new List<ChatTombstone>();
        var existing = list.FirstOrDefault(t => t.Key == tombstone.Key);
        // Do not replace a newer tombstone with an older one — re-deleting an
        // already-deleted item must not rewind its watermark.
        if (existing is not null && existing.DeletedUtc >= tombstone.DeletedUtc)
            return Task.CompletedTask;
        // RemoveAll rather than a single removal also clears any duplicate entries for the key
        // before the new one is appended.
        list.RemoveAll(t => t.Key == tombstone.Key);
        list.Add(tombstone);
        Write(TombstonesPath, list);
        return Task.CompletedTask;
    }

    public Task PurgeTombstonesAsync(DateTime olderThanUtc, CancellationToken ct)
    {
        var list = Read<List<ChatTombstone>>(TombstonesPath) ?? new List<ChatTombstone>();
        // Entries deleted exactly at olderThanUtc or later are kept. For a cutoff of 12:00, an
        // entry at 11:59 is dropped and one at 12:00 stays.
        var kept = list.Where(t => t.DeletedUtc >= olderThanUtc).ToList();
        // The file is written only when something was removed, so a purge that finds nothing
        // leaves the file untouched.
        if (kept.Count != list.Count) Write(TombstonesPath, kept);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every per-item path is built from Safe(id). "abc123" is used as-is. "../x" contains
    /// non-alphanumeric characters, so it becomes the first 32 hex characters (128 bits) of its
    /// UTF-8 SHA-256. An empty id passes the All check vacuously, so the Length test sends it to
    /// hashing too. Non-ASCII letters such as "é" are also hashed.
    /// </summary>
    private string SessionPath(string id) => Path.Combine(SessionsDir, Safe(id) + ".json");

    // File names derive from caller-supplied ids; a hostile id could ask for a
    // path outside this store's directories (even nested relative segments).
    // Only a pure ASCII-alnum id is used verbatim; anything else is hashed to
    // a fixed-length hex name.
    private static string Safe(string id) =>
        id.All(char.IsAsciiLetterOrDigit) && id.Length > 0
            ? id
            : Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)))[..32];

    /// <summary>
    /// Returns null for a missing file, for IO, access and JSON errors, and for a file whose JSON
    /// is the literal null. Any other exception propagates to the caller.
    /// </summary>
    private static T? Read<T>(string path) where T : class
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), ChatJson.Options)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Write<T>(string path, T value)
    {
        // The path always includes a folder under Root, so the directory name is non-null.
        // CreateDirectory also creates Root itself if needed and does nothing when the folders
        // already exist.
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        // Temp file in the same directory so a replace is an atomic same-volume move.
        var tmp = Path.Combine(dir, $".{Path.GetFileName(path)}.{Guid.NewGuid():n}.tmp");
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, ChatJson.Options));
            // Readers see either the old complete file or the new one, never a half-written file.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // A failed write or move deletes its temp file and rethrows, so the target keeps its
            // previous contents and the caller sees the original error.
            try { File.Delete(tmp); } catch (IOException) { }
            throw;
        }
    }
}
