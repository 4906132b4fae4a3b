using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Application.Relay;

namespace Ixrito.Application;

/// <summary>Host end of <see cref="GeometryTilesRelayClient"/>.</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class GeometryTilesRelayDispatcher : IRelayDispatcher
{
    /// <inheritdoc />
    public string Module => "platform";

    /// <inheritdoc />
    public string Port => "IGeometryTiles";

    /// <inheritdoc />
    public IReadOnlyCollection<string> Methods => __methods;

    /// <inheritdoc />
    public bool IsStream(string method) => false;

    private static IGeometryTiles Resolve(IServiceProvider services)
        => (IGeometryTiles)(services.GetService(typeof(IGeometryTiles))
            ?? throw new InvalidOperationException("IGeometryTiles is not composed on this server."));

    /// <inheritdoc />
    public async Task<JsonElement?> InvokeAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "InViewportAsync(System.String,Ixrito.Application.GeoBounds,System.Int32)":
            {
                string collection = RelayArgs.Read(args, "collection", __T0);
                GeoBounds viewport = RelayArgs.Read(args, "viewport", __T1);
                int zoom = RelayArgs.Read(args, "zoom", __T2);
                IReadOnlyList<GeometryFeature> result = await Resolve(services)
                    .InViewportAsync(collection, viewport, zoom, ct).ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T3);
            }
            case "InViewportAsync(System.String,Ixrito.Application.GeoBounds,System.Int32,System.Collections.Generic.IReadOnlyList<System.String>)":
            {
                string collection = RelayArgs.Read(args, "collection", __T0);
                GeoBounds viewport = RelayArgs.Read(args, "viewport", __T1);
                int zoom = RelayArgs.Read(args, "zoom", __T2);
                IReadOnlyList<string> fields = RelayArgs.Read(args, "fields", __T4);
                IReadOnlyList<GeometryFeature> result = await Resolve(services)
                    .InViewportAsync(collection, viewport, zoom, fields, ct).ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T3);
            }
            default:
                throw new InvalidOperationException("IGeometryTiles has no relayed method " + method + ".");
        }
    }

    /// <inheritdoc />
    public IAsyncEnumerable<JsonElement> StreamAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct)
        => throw new InvalidOperationException("IGeometryTiles has no relayed stream " + method + ".");

    /// <inheritdoc />
    public RelayFault? Describe(Exception exception) => null;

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

    private static readonly string[] __methods =
    {
        "InViewportAsync(System.String,Ixrito.Application.GeoBounds,System.Int32)",
        "InViewportAsync(System.String,Ixrito.Application.GeoBounds,System.Int32,System.Collections.Generic.IReadOnlyList<System.String>)",
    };
}
