using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Application.Relay;

namespace Ixrito.Application;

/// <summary>Relayed client for <see cref="IGeometryTiles"/>.</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class GeometryTilesRelayClient : IGeometryTiles
{
    private const string __Module = "platform";
    private const string __Port = "IGeometryTiles";

    private readonly RelayClient __relay;

    public GeometryTilesRelayClient(RelayClient relay)
    {
        __relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<IReadOnlyList<GeometryFeature>> IGeometryTiles.InViewportAsync(
        string collection, GeoBounds viewport, int zoom, CancellationToken ct)
        => __relay.InvokeAsync<IReadOnlyList<GeometryFeature>>(
            __Module, __Port,
            "InViewportAsync(System.String,Ixrito.Application.GeoBounds,System.Int32)",
            new RelayArgs()
                .Add("collection", collection, __T0)
                .Add("viewport", viewport, __T1)
                .Add("zoom", zoom, __T2).Build(),
            __T3, __Declared, ct);

    Task<IReadOnlyList<GeometryFeature>> IGeometryTiles.InViewportAsync(
        string collection, GeoBounds viewport, int zoom, IReadOnlyList<string> fields, CancellationToken ct)
        => __relay.InvokeAsync<IReadOnlyList<GeometryFeature>>(
            __Module, __Port,
            "InViewportAsync(System.String,Ixrito.Application.GeoBounds,System.Int32,System.Collections.Generic.IReadOnlyList<System.String>)",
            new RelayArgs()
                .Add("collection", collection, __T0)
                .Add("viewport", viewport, __T1)
                .Add("zoom", zoom, __T2)
                .Add("fields", fields, __T4).Build(),
            __T3, __Declared, ct);

    private static Exception? __Declared(RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    private static readonly JsonTypeInfo<string> __T0 =
        RelayJsonTypes.Require<string>(PlatformRelayJson.Default);

    private static readonly JsonTypeInfo<GeoBounds> __T1 =
        RelayJsonTypes.Require<GeoBounds>(PlatformRelayJson.Default);

    private static readonly JsonTypeInfo<int> __T2 =
        RelayJsonTypes.Require<int>(PlatformRelayJson.Default);

    private static readonly JsonTypeInfo<IReadOnlyList<GeometryFeature>> __T3 =
        RelayJsonTypes.Require<IReadOnlyList<GeometryFeature>>(PlatformRelayJson.Default);

    private static readonly JsonTypeInfo<IReadOnlyList<string>> __T4 =
        RelayJsonTypes.Require<IReadOnlyList<string>>(PlatformRelayJson.Default);
}
