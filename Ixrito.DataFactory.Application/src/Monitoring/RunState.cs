namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// The state of a run: "Succeeded | Failed | Running | Cancelled", with no Queued state.
/// </summary>
public enum RunState
{
    /// <summary>
    /// Succeeded is the first member, so a default RunState reads as Succeeded.
    /// </summary>
    Succeeded,
    Running,
    Failed,
    Cancelled,
}
