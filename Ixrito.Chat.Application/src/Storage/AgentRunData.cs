namespace Ixrito.Chat.Storage;

/// <summary>
/// One agent execution, persisted so a run outlives the process that started it. The
/// agent card's live progress is built from these.
/// </summary>
public sealed record AgentRunData(
    string Id,
    string AgentId,
    DateTime StartedUtc,
    AgentRunStatus Status,
    AgentRunTrigger Trigger)
{
    /// <summary>
    /// Only the five most recent paths are kept — enough to tell what a run has been
    /// doing without growing the file on a long run.
    /// </summary>
    public const int MaxRecentPaths = 5;

    /// <summary>
    /// The project it ran in. Missing on runs recorded before this field existed, so
    /// those simply don't show up in any project's runs.
    /// </summary>
    public string? ProjectId { get; init; }

    /// <summary>
    /// All four are optional and left null by Start.
    /// </summary>
    public string? SessionId { get; init; }
    public string? RunnerId { get; init; }
    public string? ScheduleId { get; init; }
    public string? WorkflowId { get; init; }

    /// <summary>
    /// The run's current activity — the runner's latest progress verb, e.g.
    /// "Searching the web". Cleared when the run ends; <c>Verb</c> replaces it then.
    /// </summary>
    public string? Activity { get; init; } = null;

    /// <summary>
    /// The most recent paths the run has worked on, oldest first so the card reads top
    /// to bottom as the run progresses.
    /// </summary>
    public IReadOnlyList<string> RecentPaths { get; init; } = [];

    /// <summary>
    /// <paramref name="existing"/> with <paramref name="added"/> appended, keeping only
    /// the most recent <see cref="MaxRecentPaths"/>, so this caps a long run's record.
    /// </summary>
    public static IReadOnlyList<string> Recent(
        IEnumerable<string> existing, IEnumerable<string> added)
    {
        // For example, 4 existing plus 3 added gives 7, so the first 2 are skipped and the last 5
        // stay in oldest-first order. At 5 or fewer the concatenated list is returned as is, and
        // two empty inputs give an empty list.
        var all = existing.Concat(added).ToList();
        return all.Count > MaxRecentPaths
            ? all.Skip(all.Count - MaxRecentPaths).ToList()
            : all;
    }
    /// <summary>
    /// Null while the run is going; Duration then measures up to the caller's clock instead.
    /// </summary>
    public DateTime? EndedUtc { get; init; }

    /// <summary>
    /// What the agent did, as a verb phrase the card renders after its name — e.g.
    /// "edited" gives "Energy Strategist **edited**".
    /// </summary>
    public string Verb { get; init; } = "";

    /// <summary>
    /// The task list the agent kept this run, in the order it was known. Empty when no
    /// task list was kept.
    /// </summary>
    public IReadOnlyList<AgentRunTask> Tasks { get; init; } = [];
    public int ToolUses { get; init; }
    public long Tokens { get; init; }

    /// <summary>The task the agent was on when a failed run died — what the badge shows.</summary>
    public string? FailingTask { get; init; }
    /// <summary>
    /// Start and End both set this to the same nowUtc as the start or end time.
    /// </summary>
    public DateTime UpdatedUtc { get; init; }

    /// <summary>
    /// Every status other than Running counts as not running.
    /// </summary>
    public bool IsRunning => Status == AgentRunStatus.Running;

    /// <summary>How long the run was or has been going, for the badge.</summary>
    public TimeSpan Duration(DateTime nowUtc) => (EndedUtc ?? nowUtc) - StartedUtc;

    /// <summary>
    /// Only the core fields are set here. ProjectId and the other links, Tasks and the counters
    /// start unset or empty and are filled in with init.
    /// </summary>
    public static AgentRunData Start(
        string id, string agentId, string verb, DateTime nowUtc,
        AgentRunTrigger trigger = AgentRunTrigger.Manual) =>
        new(id, agentId, nowUtc, AgentRunStatus.Running, trigger)
        {
            Verb = verb,
            UpdatedUtc = nowUtc,
        };

    /// <summary>
    /// Marks the run over. <paramref name="failingTask"/> is the unit of work the agent
    /// was on when it died — only kept for a failed run.
    /// </summary>
    public AgentRunData End(
        AgentRunStatus status, string pastTenseVerb, DateTime nowUtc,
        string? failingTask = null) =>
        this with
        {
            Status = status,
            Verb = pastTenseVerb,
            EndedUtc = nowUtc,
            UpdatedUtc = nowUtc,
            FailingTask = status == AgentRunStatus.Failed ? failingTask : null,
            Activity = null,
        };
}

/// <summary>One item on a run's task list.</summary>
public sealed record AgentRunTask(string Name, int ToolUses, long Tokens, bool Done);
