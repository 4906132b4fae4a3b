using System.Threading;
using Ixrito.Application.Relay;

namespace Ixrito.Application;

/// <summary>
/// Reference geometry (geography_* and road_* collections) read by viewport: the rows whose
/// bounds meet the viewport, as flat <see cref="GeometryFeature"/>s.
/// </summary>
[Relayed("platform", typeof(PlatformRelayJson))]
public interface IGeometryTiles
{
    /// <summary>The features of <paramref name="collection"/> inside the viewport, without properties.</summary>
    Task<IReadOnlyList<GeometryFeature>> InViewportAsync(
        string collection, GeoBounds viewport, int zoom, CancellationToken ct = default);

    /// <summary>As above, each feature carrying the asked-for top-level fields as properties JSON.</summary>
    Task<IReadOnlyList<GeometryFeature>> InViewportAsync(
        string collection, GeoBounds viewport, int zoom, IReadOnlyList<string> fields, CancellationToken ct = default);
}
