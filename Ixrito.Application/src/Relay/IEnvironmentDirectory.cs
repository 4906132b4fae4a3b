namespace Ixrito.Application.Relay;

/// <summary>The directory the install names its environments from.</summary>
public interface IEnvironmentDirectory
{
    /// <summary>
    /// Every environment the install names, as a read-only list.
    /// </summary>
    Task<IReadOnlyList<InstallEnvironment>> ListAsync(CancellationToken ct = default);
}
