namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>
/// Trigger scheduler knobs:
/// <list type="bullet">
///   <item><description><c>Interval</c> — tick period.</description></item>
///   <item><description><c>MissedFireWindow</c> — lateness added to the interval.</description></item>
/// </list>
/// Defaults: Interval 30 s, MissedFireWindow 15 min.
/// </summary>
public sealed record TriggerSchedulerOptions(TimeSpan Interval, TimeSpan MissedFireWindow) {
    public static TriggerSchedulerOptions Default { get; } = new(
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(15));

    /// <summary>
    /// With the defaults this is 15 min 30 s; a sum past TimeSpan.MaxValue throws
    /// OverflowException.
    /// </summary>
    public TimeSpan Lateness => Interval + MissedFireWindow;
}
