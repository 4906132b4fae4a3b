/*
 * Immutable records for a saved chat project and a scheduled agent prompt. Each has a Create
 * factory that sets both timestamps to the same UTC time and leaves the optional properties at
 * their init defaults, which callers can change with a with-expression.
 */
namespace Ixrito.Chat.Storage;

public sealed record ChatProjectData(
    string Id,
    string Name,
    string Memory,
    IReadOnlyList<LinkedFolder> Folders,
    DateTime CreatedUtc,
    DateTime UpdatedUtc)
{
    public IReadOnlyList<ProjectDocument> Documents { get; init; } = Array.Empty<ProjectDocument>();
    public string? DefaultAgentId { get; init; }

    /// <summary>
    /// A new project starts with empty memory, no linked folders, no documents and no default
    /// agent.
    /// </summary>
    public static ChatProjectData Create(string id, string name, DateTime nowUtc) =>
        new(id, name, "", Array.Empty<LinkedFolder>(), nowUtc, nowUtc);
}

public sealed record ChatScheduleData(
    string Id,
    string AgentId,
    string Prompt,
    ScheduleCadence Cadence,
    DateTime CreatedUtc,
    DateTime UpdatedUtc)
{
    public string Name { get; init; } = "";
    public string? ProjectId { get; init; }
    public string? RunnerId { get; init; }
    public int IntervalMinutes { get; init; } = 60;
    public DayOfWeek DayOfWeek { get; init; } = DayOfWeek.Monday;
    public TimeOnly TimeOfDay { get; init; } = new(2, 0);
    public ChatInteractionMode Mode { get; init; } = ChatInteractionMode.Plan;
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Create always picks Interval cadence, so a new schedule pairs it with the 60-minute
    /// IntervalMinutes default.
    /// </summary>
    public static ChatScheduleData Create(string id, string agentId, string prompt, DateTime nowUtc) =>
        new(id, agentId, prompt, ScheduleCadence.Interval, nowUtc, nowUtc);
}
