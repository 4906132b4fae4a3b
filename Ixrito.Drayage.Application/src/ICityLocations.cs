using Ixrito.Application;
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Read access to the locations of cities.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface ICityLocations
{
    /// <summary>Locates the cities named by the given place geoids.</summary>
    Task<IReadOnlyList<CityLocation>> LocateAsync(IReadOnlyCollection<string> placeGeoids, CancellationToken ct = default);

    /// <summary>Locates the cities named by the given locodes, keyed by locode.</summary>
    Task<IReadOnlyDictionary<string, CityLocation>> LocateByLocodeAsync(IReadOnlyCollection<string> locodes, CancellationToken ct = default);
}
