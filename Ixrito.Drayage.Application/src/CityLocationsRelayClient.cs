using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.CodeDom.Compiler;
using Ixrito.Application.Relay;
namespace Ixrito.Drayage.Application;

/// <summary>
/// The relay client implementation of <see cref="ICityLocations" />.
/// </summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class CityLocationsRelayClient : ICityLocations
{
    private const string __Module = "drayage";
    private const string __Port = "ICityLocations";
    private readonly RelayClient __relay;

    /// <summary>
    /// Initializes a new instance bound to <paramref name="relay" />.
    /// </summary>
    public CityLocationsRelayClient(RelayClient relay)
    {
        __relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    private static readonly JsonTypeInfo<IReadOnlyCollection<string>> __T0 =
        RelayJsonTypes.Require<IReadOnlyCollection<string>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<IReadOnlyList<CityLocation>> __T1 =
        RelayJsonTypes.Require<IReadOnlyList<CityLocation>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<IReadOnlyDictionary<string, CityLocation>> __T2 =
        RelayJsonTypes.Require<IReadOnlyDictionary<string, CityLocation>>(DrayageRelayJson.Default);

    /// <inheritdoc />
    Task<IReadOnlyList<CityLocation>> ICityLocations.LocateAsync(
        IReadOnlyCollection<string> placeGeoids, CancellationToken ct)
    {
        return __relay.InvokeAsync<IReadOnlyList<CityLocation>>(__Module, __Port, "LocateAsync",
            new RelayArgs().Add<IReadOnlyCollection<string>>("placeGeoids", placeGeoids, __T0).Build(), __T1, __Declared, ct);
    }

    /// <inheritdoc />
    Task<IReadOnlyDictionary<string, CityLocation>> ICityLocations.LocateByLocodeAsync(
        IReadOnlyCollection<string> locodes, CancellationToken ct)
    {
        return __relay.InvokeAsync<IReadOnlyDictionary<string, CityLocation>>(__Module, __Port, "LocateByLocodeAsync",
            new RelayArgs().Add<IReadOnlyCollection<string>>("locodes", locodes, __T0).Build(), __T2, __Declared, ct);
    }

    private static Exception? __Declared(RelayFault fault)
    {
        string? type = fault.Type;
        return null;
    }
}
