using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Storage;

/// <summary>
/// Writes one agent run as it goes, so anything observing it reads the same
/// tasks, activity, and counts whether the run is in flight or over.
///
/// Methods are not thread-safe: a run has one owner, whose own line calls them
/// in order.
/// </summary>
public sealed class AgentRunRecorder
{
    private IChatStore store;
    private readonly TimeProvider _clock;
    private AgentRunData? _current;
    private readonly List<AgentRunTask> _tasks;

    public AgentRunRecorder(IChatStore store, TimeProvider? clock = null)
    {
        this.store = store;
        _clock = clock ?? TimeProvider.System;
        _tasks = [];
    }

    /// <summary>The run being recorded, or <see langword="null"/> before
    /// <see cref="StartAsync"/>.</summary>
    public string? RunId => _current?.Id;

    public AgentRunData? Current => _current;

    public string? ProjectId { get; set; }

    /// <summary>The runner's id, stamped onto the record in
    /// <see cref="StartAsync"/>.</summary>
    public string? RunnerId { get; set; }
    public string? SessionId { get; set; }
    public string? ScheduleId { get; set; }
    public string? WorkflowId { get; set; }

    public async Task<AgentRunData> StartAsync(string id, string agentId, string presentTenseVerb, AgentRunTrigger trigger, CancellationToken ct)
    {
        // Clearing the ledger lets one recorder be reused for a later run without carrying earlier
        // tasks into it.
        _tasks.Clear();
        var now = _clock.GetUtcNow().UtcDateTime;
        // The context properties are read only here, so they must be set before starting; changing
        // them afterwards does not reach the record.
        _current = AgentRunData.Start(id, agentId, presentTenseVerb, now, trigger) with { ProjectId = ProjectId, SessionId = SessionId, RunnerId = RunnerId, ScheduleId = ScheduleId, WorkflowId = WorkflowId };
        await store.SaveRunAsync(_current, ct).ConfigureAwait(false);
        return _current;
    }

    /// <summary>Opens an interior task with no tool uses or tokens yet. Does
    /// nothing before <see cref="StartAsync"/>.</summary>
    public async Task StartTaskAsync(string name, CancellationToken ct)
    {
        if (_current is null) return;
        _tasks.Add(new AgentRunTask(name, ToolUses: 0, Tokens: 0, Done: false));
        await SaveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Counts one tool call and its tokens against the open task, and
    /// records the call's activity and the paths it touched on the run.
    ///
    /// Without an open task this is a no-op.</summary>
    public async Task ToolCallAsync(string activity, long tokens, CancellationToken ct, params string[] paths)
    {
        // Calls after the newest task has been completed are dropped rather than counted against a
        // finished task or against an earlier open one.
        if (_current is null || _tasks.Count == 0 || _tasks[^1].Done) return;
        var task = _tasks[^1];
        _tasks[^1] = task with
        {
            ToolUses = task.ToolUses + 1,
            Tokens = task.Tokens + tokens
        };
        _current = _current with
        {
            Activity = activity,
            RecentPaths = AgentRunData.Recent(_current.RecentPaths, paths)
        };
        await SaveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Marks a task done with the given figures.</summary>
    public async Task CompleteTaskAsync(string name, int toolUses, long tokens, CancellationToken ct)
    {
        if (_current is null) return;
        // The last unfinished task of that name is replaced; without one, a finished
        // task is appended.
        var last = _tasks.FindLastIndex(t => !t.Done && t.Name == name);
        // The given figures replace the counts that tool calls gathered; they are not added to
        // them.
        var done = new AgentRunTask(name, toolUses, tokens, Done: true);
        if (last >= 0) _tasks[last] = done;
        else _tasks.Add(done);
        await SaveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every save restates the whole ledger, so a later save carries every
    /// earlier one with it.
    /// </summary>
    private Task SaveAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        // The null-forgiving operator holds because every caller returns early while no run has
        // started.
        _current = _current! with
        {
            // The list is copied so later changes to the ledger cannot alter a record that has
            // already been handed to the store.
            Tasks = [.. _tasks],
            ToolUses = _tasks.Sum(t => t.ToolUses),
            Tokens = _tasks.Sum(t => t.Tokens),
            UpdatedUtc = now
        };
        return store.SaveRunAsync(_current, ct);
    }

    /// <summary>
    /// Ends the run — <see cref="AgentRunData.End"/>, then saves the final state.
    /// Returns <see langword="null"/> when no run was started.
    /// </summary>
    public async Task<AgentRunData?> EndAsync(AgentRunStatus status, string pastTenseVerb, CancellationToken ct, string? failingTask = null)
    {
        if (_current is null) return null;
        var now = _clock.GetUtcNow().UtcDateTime;
        // The run is not cleared, so calls made after ending still act on it and save it again.
        _current = _current.End(status, pastTenseVerb, now, failingTask);
        await store.SaveRunAsync(_current, ct).ConfigureAwait(false);
        return _current;
    }
}
