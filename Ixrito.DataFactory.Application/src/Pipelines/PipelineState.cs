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

    /// <summary>The names the pipeline list's state column uses for the same states.</summary>
    Failing = Failed,
    Enabled = Succeeded,
}
