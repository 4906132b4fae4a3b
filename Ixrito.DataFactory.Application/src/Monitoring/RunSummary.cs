namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// One pipeline run as the monitoring surfaces read it: who started it, where it stands, how far it
/// got and what it moved. <see cref="Ended"/> is null while the run is still going.
/// </summary>
public sealed record RunSummary(
    string Id,
    string PipelineId,
    RunState State,
    DateTimeOffset Started,
    DateTimeOffset? Ended,
    int ActivitiesDone,
    int ActivitiesTotal,
    long RowsMoved,
    string? Error,
    string StartedBy,
    RunWindow? Window = null)
{
    /// <summary>How long the run took; null while it has not ended.</summary>
    public TimeSpan? Duration => Ended is { } end ? end - Started : null;

    /// <summary>Whether the run stopped at an activity, so where it stopped and why are worth showing.</summary>
    public bool ShowsProgressDetail => State == RunState.Failed;
}
