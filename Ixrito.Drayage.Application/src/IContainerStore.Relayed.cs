using Ixrito.Application;
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Read-write access to the containers.
/// </summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IContainerStore
{
    /// <summary>Loads one container by its number; <c>null</c> when no such container exists.</summary>
    Task<Container?> GetAsync(string num, CancellationToken ct = default);

    /// <summary>Lists every container.</summary>
    Task<IReadOnlyList<Container>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves one container. <paramref name="create"/> inserts; otherwise updates the stored
    /// container.
    /// </summary>
    Task SaveAsync(Container container, bool create, CancellationToken ct = default);

    /// <summary>Deletes one container.</summary>
    Task DeleteAsync(string num, CancellationToken ct = default);
}
