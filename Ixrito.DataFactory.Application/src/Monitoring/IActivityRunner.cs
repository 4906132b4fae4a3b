using Ixrito.DataFactory.Application.Builder;

namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// Executes ONE activity. Deliberately an interface and not a method on the service: when an engine exists
/// this becomes its client, and only the registration in the server changes.
/// </summary>
public interface IActivityRunner
{
    /// <summary>
    /// Run the activity and report its outcome.
    /// </summary>
    Task<ActivityOutcome> RunAsync(PipelineGraph graph, ActivityNode activity, CancellationToken ct = default);
}
