using System;
using System.CodeDom.Compiler;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Application.Relay;

namespace Ixrito.Application;

/// <summary>Relayed client for <see cref="IMapTiles"/>.</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class MapTilesRelayClient : IMapTiles
{
    private const string __Module = "platform";
    private const string __Port = "IMapTiles";

    private readonly RelayClient __relay;

    public MapTilesRelayClient(RelayClient relay)
    {
        __relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<bool> IMapTiles.HasAsync(string set, CancellationToken ct)
        => __relay.InvokeAsync<bool>(
            __Module, __Port, "HasAsync",
            new RelayArgs()
                .Add("set", set, __T0).Build(),
            __T1, __Declared, ct);

    Task<MapTile> IMapTiles.ReadAsync(string set, int z, int x, int y, CancellationToken ct)
        => __relay.InvokeAsync<MapTile>(
            __Module, __Port, "ReadAsync",
            new RelayArgs()
                .Add("set", set, __T0)
                .Add("z", z, __T2)
                .Add("x", x, __T2)
                .Add("y", y, __T2).Build(),
            __T3, __Declared, ct);

    private static Exception? __Declared(RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    private static readonly JsonTypeInfo<string> __T0 =
        RelayJsonTypes.Require<string>(PlatformRelayJson.Default);

    private static readonly JsonTypeInfo<bool> __T1 =
        RelayJsonTypes.Require<bool>(PlatformRelayJson.Default);

    private static readonly JsonTypeInfo<int> __T2 =
        RelayJsonTypes.Require<int>(PlatformRelayJson.Default);

    private static readonly JsonTypeInfo<MapTile> __T3 =
        RelayJsonTypes.Require<MapTile>(PlatformRelayJson.Default);
}
