using Ixrito.Application;
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Read-write access to the equipment units.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IEquipmentStore
{
    /// <summary>Loads one unit by its number; <c>null</c> when no such unit is registered.</summary>
    Task<EquipmentUnit?> GetAsync(string num, CancellationToken ct = default);

    /// <summary>Lists every unit.</summary>
    Task<IReadOnlyList<EquipmentUnit>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves one unit. <paramref name="create"/> inserts; otherwise updates the stored unit.
    /// </summary>
    Task SaveAsync(EquipmentUnit unit, bool create, CancellationToken ct = default);

    /// <summary>Deletes one unit.</summary>
    Task DeleteAsync(string num, CancellationToken ct = default);
}
