using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>The rows in the places database. Keyed by LOCODE.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IPlaceStore
{
    /// <summary>
    /// Nullable: a LOCODE may have no row here.
    /// </summary>
    Task<Place?> GetAsync(string locode, CancellationToken ct = default);
    Task<IReadOnlyList<Place>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// No create flag, unlike most stores here.
    /// </summary>
    Task SaveAsync(Place place, CancellationToken ct = default);
}
