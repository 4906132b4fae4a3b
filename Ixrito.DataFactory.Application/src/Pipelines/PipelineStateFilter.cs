namespace Ixrito.DataFactory.Application.Pipelines;

/// <summary>
/// The state dropdown on the pipeline list: "All | Enabled | Failing | Paused".
/// </summary>
public enum PipelineStateFilter
{
    /// <summary>
    /// Filters on derived PipelineState; Enabled and Failing do not match its member names one to
    /// one.
    /// </summary>
    All,
    Enabled,
    Failing,
    Paused,
}
