using Ixrito.Application;
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Read-write access to the lanes.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface ILaneStore
{
    /// <summary>Loads one lane by its code; <c>null</c> when no such lane exists.</summary>
    Task<Lane?> GetAsync(string code, CancellationToken ct = default);

    /// <summary>Lists every lane.</summary>
    Task<IReadOnlyList<Lane>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves one lane. <paramref name="create"/> inserts; otherwise updates the stored lane.
    /// </summary>
    Task SaveAsync(Lane lane, bool create, CancellationToken ct = default);

    /// <summary>Deletes one lane.</summary>
    Task DeleteAsync(string code, CancellationToken ct = default);
}
