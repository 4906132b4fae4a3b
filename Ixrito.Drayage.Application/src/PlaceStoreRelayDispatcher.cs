using System.Collections.Generic;
using System.Text.Json;
using System.CodeDom.Compiler;
using Ixrito.Application.Relay;
namespace Ixrito.Drayage.Application;

/// <summary>
/// The relay server adapter for <see cref="IPlaceStore" />.
/// </summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class PlaceStoreRelayDispatcher : IRelayDispatcher
{
    /// <inheritdoc />
    public string Module { get; } = "drayage";

    /// <inheritdoc />
    public string Port { get; } = "IPlaceStore";

    private static readonly string[] __methods =
    {
        "GetAsync",
        "ListAsync",
        "SaveAsync",
    };

    /// <inheritdoc />
    public IReadOnlyCollection<string> Methods => __methods;

    /// <inheritdoc />
    public bool IsStream(string method) => false;

    private static IPlaceStore Resolve(IServiceProvider services) =>
        (IPlaceStore?)services.GetService(typeof(IPlaceStore))
        ?? throw new InvalidOperationException(
            "IPlaceStore is not composed on this server.");

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> __T0 =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<Place> __T1 =
        RelayJsonTypes.Require<Place>(DrayageRelayJson.Default);

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<IReadOnlyList<Place>> __T2 =
        RelayJsonTypes.Require<IReadOnlyList<Place>>(DrayageRelayJson.Default);

    /// <inheritdoc />
    public async Task<JsonElement?> InvokeAsync(
        IServiceProvider services,
        string method,
        JsonElement args,
        CancellationToken ct)
    {
        switch (method)
        {
            case "GetAsync":
            {
                string locode = RelayArgs.Read<string>(args, "locode", __T0);
                Place result = await Resolve(services).GetAsync(locode, ct)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T1);
            }

            case "ListAsync":
            {
                IReadOnlyList<Place> result = await Resolve(services).ListAsync(ct)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T2);
            }

            case "SaveAsync":
            {
                Place place = RelayArgs.Read<Place>(args, "place", __T1);
                await Resolve(services).SaveAsync(place, ct)
                    .ConfigureAwait(false);
                return null;
            }

            default:
                throw new InvalidOperationException(
                    "IPlaceStore has no relayed method " + method + ".");
        }
    }

    /// <inheritdoc />
    public IAsyncEnumerable<JsonElement> StreamAsync(
        IServiceProvider services,
        string method,
        JsonElement args,
        CancellationToken ct) =>
        throw new InvalidOperationException(
            "IPlaceStore has no relayed stream " + method + ".");

    /// <inheritdoc />
    public RelayFault? Describe(Exception exception) => null;
}
