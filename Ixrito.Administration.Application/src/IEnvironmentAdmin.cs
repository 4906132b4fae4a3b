/*
 * Lists and creates environments, changes an environment's URL and promotes an app into a target
 * environment.
 */
namespace Ixrito.Administration.Application;

public interface IEnvironmentAdmin
{
    Task<PlatformAnswer<IReadOnlyList<AdminEnvironment>>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// url defaults to null, so an environment can be created without one.
    /// </summary>
    Task<PlatformAnswer<AdminEnvironment>> CreateAsync(string name, EnvironmentType type, string? url = null, CancellationToken ct = default);
    Task<PlatformAnswer<AdminEnvironment>> SetUrlAsync(string environmentId, string url, CancellationToken ct = default);
    /// <summary>
    /// Both dry runs and real runs return a PromoteOutcome.
    /// </summary>
    Task<PlatformAnswer<PromoteOutcome>> PromoteAsync(string appId, string toEnvironmentId, bool dryRun, CancellationToken ct = default);
}
