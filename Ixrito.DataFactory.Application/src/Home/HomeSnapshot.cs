namespace Ixrito.DataFactory.Application.Home;

/// <summary>
/// The composed Home dashboard view-model: a row
/// of <see cref="HomeCard"/> tiles, the recent runs, the next upcoming
/// triggers, and anything needing attention. This type is a pure
/// container with no logic.
/// </summary>
/// <param name="Cards">Headline tiles, in display order.</param>
/// <param name="RecentRuns">Most recent pipeline runs.</param>
/// <param name="Upcoming">Next scheduled trigger firings.</param>
/// <param name="NeedsAttention">Alerts worth the operator's eye right
/// now.</param>
public sealed record HomeSnapshot(
    IReadOnlyList<HomeCard> Cards,
    IReadOnlyList<Monitoring.RunSummary> RecentRuns,
    IReadOnlyList<Triggers.TriggerSummary> Upcoming,
    IReadOnlyList<Alerts.Alert> NeedsAttention)
{
    /// <summary>Headline tiles, in display order. Handed in at
    /// construction.</summary>
    public IReadOnlyList<HomeCard> Cards { get; init; } = Cards;

    /// <summary>Most recent pipeline runs. Handed in at
    /// construction.</summary>
    public IReadOnlyList<Monitoring.RunSummary> RecentRuns { get; init; } = RecentRuns;

    /// <summary>Next scheduled trigger firings. Handed in at
    /// construction.</summary>
    public IReadOnlyList<Triggers.TriggerSummary> Upcoming { get; init; } = Upcoming;

    /// <summary>Alerts worth the operator's eye right now. Handed in at
    /// construction.</summary>
    public IReadOnlyList<Alerts.Alert> NeedsAttention { get; init; } = NeedsAttention;
}
