using Ixrito.Application;
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Read-write access to the drivers registry.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IDriverStore
{
    /// <summary>Loads one driver by its organization; <c>null</c> when the organization has no driver.</summary>
    Task<DrayageDriver?> GetAsync(string organizationId, CancellationToken ct = default);

    /// <summary>Lists every driver.</summary>
    Task<IReadOnlyList<DrayageDriver>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves one driver. <paramref name="create"/> inserts; otherwise updates the stored driver.
    /// </summary>
    Task SaveAsync(DrayageDriver driver, bool create, CancellationToken ct = default);

    /// <summary>Deletes one driver.</summary>
    Task DeleteAsync(string organizationId, CancellationToken ct = default);
}
