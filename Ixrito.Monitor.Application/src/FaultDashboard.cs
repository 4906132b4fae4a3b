namespace Ixrito.Monitor.Application;

public sealed record FaultCountsQuery(
    DateTimeOffset NewSince,
    DateTimeOffset ArrivingSince,
    DateOnly Today,
    int Days = 7,
    string? App = null);

/// <summary>When a <see cref="FaultGroup"/> is worth paging about. <see cref="Quiet"/> is the snooze:
/// a grouped signature fires once, then stays quiet until it has not alerted for the span (so on-call is
/// not re-paged every tick for the same fault). <see cref="Default"/> is a starting point to override.</summary>
public sealed record AlertThreshold(FaultLevel MinLevel, int MinOccurrences, TimeSpan Quiet)
{
    /// <summary>
    /// Error or worse, five occurrences, an hour between pages.
    /// </summary>
    public static AlertThreshold Default { get; } = new(FaultLevel.Error, 5, TimeSpan.FromHours(1));

    /// <summary>
    /// A group never alerted raises once level and count pass; after an alert, it may raise again
    /// once exactly Quiet has elapsed.
    /// </summary>
    public bool ShouldRaise(FaultGroup group, DateTimeOffset now, DateTimeOffset? lastAlertedAt) =>
        !group.Resolved && group.Level >= MinLevel && group.Count >= MinOccurrences
        && (lastAlertedAt is not { } last || now - last >= Quiet);
}
