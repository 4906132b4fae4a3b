namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// What the live-runs feed is made of: a run starting, succeeding, failing or being cancelled, or an
/// alert being raised.
/// </summary>
public enum LiveEventKind
{
    /// <summary>
    /// The first four mirror run outcomes; AlertRaised joins alerts into the same feed.
    /// </summary>
    RunStarted,
    RunSucceeded,
    RunFailed,
    RunCancelled,
    AlertRaised,
}
