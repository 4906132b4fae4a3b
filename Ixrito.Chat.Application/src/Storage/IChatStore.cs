namespace Ixrito.Chat.Storage;

/// <summary>
/// Where the chat keeps what outlives the process: sessions, settings, projects, agents, runners,
/// schedules, workflows, runs, and the tombstones that keep a deletion from coming back through
/// a sync. <see cref="LocalChatCache"/> keeps it on disk, MongoChatStore in DocumentDB.
/// </summary>
public interface IChatStore
{
    /// <summary>Every session's header, newest first.</summary>
    Task<IReadOnlyList<ChatSessionHeader>> ListSessionsAsync(CancellationToken ct = default);
    /// <summary>One session in full, or null when it is not there.</summary>
    Task<ChatSessionData?> LoadSessionAsync(string id, CancellationToken ct = default);
    Task SaveSessionAsync(ChatSessionData session, CancellationToken ct = default);
    /// <summary>Removes the session and records its tombstone.</summary>
    Task DeleteSessionAsync(string id, CancellationToken ct = default);

    /// <summary>The settings document, or null when none was ever saved.</summary>
    Task<ChatSettingsData?> LoadSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(ChatSettingsData settings, CancellationToken ct = default);

    Task<IReadOnlyList<ChatProjectData>> ListProjectsAsync(CancellationToken ct = default);
    Task SaveProjectAsync(ChatProjectData project, CancellationToken ct = default);
    Task DeleteProjectAsync(string id, CancellationToken ct = default);

    Task<IReadOnlyList<ChatAgentData>> ListAgentsAsync(CancellationToken ct = default);
    Task SaveAgentAsync(ChatAgentData agent, CancellationToken ct = default);
    Task DeleteAgentAsync(string id, CancellationToken ct = default);

    Task<IReadOnlyList<RunnerData>> ListRunnersAsync(CancellationToken ct = default);
    Task SaveRunnerAsync(RunnerData runner, CancellationToken ct = default);
    Task DeleteRunnerAsync(string id, CancellationToken ct = default);

    Task<IReadOnlyList<ChatScheduleData>> ListSchedulesAsync(CancellationToken ct = default);
    Task SaveScheduleAsync(ChatScheduleData schedule, CancellationToken ct = default);
    Task DeleteScheduleAsync(string id, CancellationToken ct = default);

    Task<IReadOnlyList<WorkflowData>> ListWorkflowsAsync(CancellationToken ct = default);
    Task SaveWorkflowAsync(WorkflowData workflow, CancellationToken ct = default);
    Task DeleteWorkflowAsync(string id, CancellationToken ct = default);

    /// <summary>Every recorded run, most recently started first.</summary>
    Task<IReadOnlyList<AgentRunData>> ListRunsAsync(CancellationToken ct = default);
    Task SaveRunAsync(AgentRunData run, CancellationToken ct = default);

    Task<IReadOnlyList<ChatTombstone>> ListTombstonesAsync(CancellationToken ct = default);
    /// <summary>Records a deletion; an older tombstone never replaces a newer one for the same key.</summary>
    Task SaveTombstoneAsync(ChatTombstone tombstone, CancellationToken ct = default);
    /// <summary>Forgets tombstones deleted before <paramref name="olderThanUtc"/>.</summary>
    Task PurgeTombstonesAsync(DateTime olderThanUtc, CancellationToken ct = default);
}
