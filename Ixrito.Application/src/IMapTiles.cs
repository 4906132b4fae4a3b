using System.Threading;
using Ixrito.Application.Relay;

namespace Ixrito.Application;

/// <summary>
/// The map-tile archive on demand: one tile read out of the
/// extracted archive, by set and coordinates.
/// </summary>
[Relayed("platform", typeof(PlatformRelayJson))]
public interface IMapTiles
{
    /// <summary>
    /// Answers whether the named tile set is present, without reading any tile.
    /// </summary>
    Task<bool> HasAsync(string set, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no tile exists at that set and z, x, y.
    /// </summary>
    Task<MapTile?> ReadAsync(string set, int z, int x, int y, CancellationToken ct = default);
}
