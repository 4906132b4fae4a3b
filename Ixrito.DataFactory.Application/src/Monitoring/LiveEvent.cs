namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// One line of the live feed: when it happened, who or what it is about, what happened, its kind and
/// the id of the run or alert it refers to.
/// </summary>
public sealed record LiveEvent(DateTimeOffset At, string Actor, string Text, LiveEventKind Kind, string RefId);
