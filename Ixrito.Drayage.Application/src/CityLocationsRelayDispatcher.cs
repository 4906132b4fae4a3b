using System.Collections.Generic;
using System.Text.Json;
using System.CodeDom.Compiler;
using Ixrito.Application.Relay;
namespace Ixrito.Drayage.Application;

/// <summary>
/// The relay server adapter for <see cref="ICityLocations" />.
/// </summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class CityLocationsRelayDispatcher : IRelayDispatcher
{
    /// <inheritdoc />
    public string Module { get; } = "drayage";

    /// <inheritdoc />
    public string Port { get; } = "ICityLocations";

    private static readonly string[] __methods =
    {
        "LocateAsync",
        "LocateByLocodeAsync",
    };

    /// <inheritdoc />
    public IReadOnlyCollection<string> Methods => __methods;

    /// <inheritdoc />
    public bool IsStream(string method) => false;

    private static ICityLocations Resolve(IServiceProvider services) =>
        (ICityLocations?)services.GetService(typeof(ICityLocations))
        ?? throw new InvalidOperationException(
            "ICityLocations is not composed on this server.");

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<IReadOnlyCollection<string>> __T0 =
        RelayJsonTypes.Require<IReadOnlyCollection<string>>(DrayageRelayJson.Default);

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<IReadOnlyList<CityLocation>> __T1 =
        RelayJsonTypes.Require<IReadOnlyList<CityLocation>>(DrayageRelayJson.Default);

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<IReadOnlyDictionary<string, CityLocation>> __T2 =
        RelayJsonTypes.Require<IReadOnlyDictionary<string, CityLocation>>(DrayageRelayJson.Default);

    /// <inheritdoc />
    public async Task<JsonElement?> InvokeAsync(
        IServiceProvider services,
        string method,
        JsonElement args,
        CancellationToken ct)
    {
        switch (method)
        {
            case "LocateAsync":
            {
                IReadOnlyCollection<string> placeGeoids = RelayArgs.Read<IReadOnlyCollection<string>>(args, "placeGeoids", __T0);
                IReadOnlyList<CityLocation> result = await Resolve(services).LocateAsync(placeGeoids, ct)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T1);
            }

            case "LocateByLocodeAsync":
            {
                IReadOnlyCollection<string> locodes = RelayArgs.Read<IReadOnlyCollection<string>>(args, "locodes", __T0);
                IReadOnlyDictionary<string, CityLocation> result = await Resolve(services).LocateByLocodeAsync(locodes, ct)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T2);
            }

            default:
                throw new InvalidOperationException(
                    "ICityLocations has no relayed method " + method + ".");
        }
    }

    /// <inheritdoc />
    public IAsyncEnumerable<JsonElement> StreamAsync(
        IServiceProvider services,
        string method,
        JsonElement args,
        CancellationToken ct) =>
        throw new InvalidOperationException(
            "ICityLocations has no relayed stream " + method + ".");

    /// <inheritdoc />
    public RelayFault? Describe(Exception exception) => null;
}
