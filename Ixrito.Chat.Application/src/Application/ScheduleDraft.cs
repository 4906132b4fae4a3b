/*
 * Immutable input describing a schedule to save, with agent, prompt, cadence and mode, plus
 * optional project, runner and timing settings.
 */
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

public sealed record ScheduleDraft(string Id, string AgentId, string Name, string Prompt, ScheduleCadence Cadence, ChatInteractionMode Mode)
{
    public string? ProjectId { get; init; }

    public string? RunnerId { get; init; }

    /// <summary>
    /// Defaults to 02:00 when no time of day is supplied.
    /// </summary>
    public TimeOnly TimeOfDay { get; init; } = new TimeOnly(2, 0);

    public int IntervalMinutes { get; init; } = 60;

    public DayOfWeek DayOfWeek { get; init; } = DayOfWeek.Monday;
}
