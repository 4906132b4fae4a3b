namespace Ixrito.Chat.Storage;

/// <summary>
/// (20) What should happen for one slot: fire, skip with a reason, or nothing
/// because it is not due.
/// </summary>
public sealed record ScheduleDecision(bool Fire, ScheduleSkip? Skip, DateTime? Window)
{
    public static readonly ScheduleDecision NotDue = new(false, null, null);

    public static ScheduleDecision Run(DateTime window) => new(true, null, window);

    /// <summary>
    /// Fire stays false but the window is kept, which sets a skip apart from NotDue.
    /// </summary>
    public static ScheduleDecision Skipped(ScheduleSkip why, DateTime window) => new(false, why, window);
}
