namespace Ixrito.DataFactory.Application.Pipelines;

/// <summary>
/// Pipeline health as the portal derives it — NOT a stored pipeline property.
/// </summary>
public enum PipelineState
{
    /// <summary>
    /// Derived from runs and triggers, so it can change without any pipeline write.
    /// </summary>
    Succeeded,
    Running,
    Failed,
    Paused,
}
