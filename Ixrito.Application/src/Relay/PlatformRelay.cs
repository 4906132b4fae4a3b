using System.Collections.Generic;

namespace Ixrito.Application.Relay;

/// <summary>
/// The wire identity and client façade of the platform relay — the relayed
/// interfaces this library declares.
/// </summary>
public static class PlatformRelay
{
    /// <summary>The relay module every port here is served under.</summary>
    public const string Module = "platform";

    /// <summary>The generated client façade relaying <see cref="IGeometryTiles"/>.</summary>
    public static IGeometryTiles GeometryTiles(RelayClient relay) => new GeometryTilesRelayClient(relay);

    /// <summary>The generated client façade relaying <see cref="IMapTiles"/>.</summary>
    public static IMapTiles MapTiles(RelayClient relay) => new MapTilesRelayClient(relay);

    /// <summary>
    /// The generated dispatchers serving this library's relayed interfaces — register on the
    /// accepting side's <see cref="RelayServer"/>.
    /// </summary>
    public static IReadOnlyList<IRelayDispatcher> Dispatchers() =>
    [
        new GeometryTilesRelayDispatcher(),
        new MapTilesRelayDispatcher()
    ];
}
