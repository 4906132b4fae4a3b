using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.CodeDom.Compiler;
using Ixrito.Application.Relay;
namespace Ixrito.Drayage.Application;

/// <summary>
/// The relay client implementation of <see cref="IPlaceStore" />.
/// </summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class PlaceStoreRelayClient : IPlaceStore
{
    private const string __Module = "drayage";
    private const string __Port = "IPlaceStore";
    private readonly RelayClient __relay;

    /// <summary>
    /// Initializes a new instance bound to <paramref name="relay" />.
    /// </summary>
    public PlaceStoreRelayClient(RelayClient relay)
    {
        __relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    private static readonly JsonTypeInfo<string> __T0 =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<Place> __T1 =
        RelayJsonTypes.Require<Place>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<IReadOnlyList<Place>> __T2 =
        RelayJsonTypes.Require<IReadOnlyList<Place>>(DrayageRelayJson.Default);

    /// <inheritdoc />
    Task<Place> IPlaceStore.GetAsync(string locode, CancellationToken ct)
    {
        return __relay.InvokeAsync<Place>(__Module, __Port, "GetAsync",
            new RelayArgs().Add<string>("locode", locode, __T0).Build(), __T1, __Declared, ct);
    }

    /// <inheritdoc />
    Task<IReadOnlyList<Place>> IPlaceStore.ListAsync(CancellationToken ct)
    {
        return __relay.InvokeAsync<IReadOnlyList<Place>>(__Module, __Port, "ListAsync",
            RelayArgs.None, __T2, __Declared, ct);
    }

    /// <inheritdoc />
    Task IPlaceStore.SaveAsync(Place place, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "SaveAsync",
            new RelayArgs().Add<Place>("place", place, __T1).Build(), __Declared, ct);
    }

    private static Exception? __Declared(RelayFault fault)
    {
        string? type = fault.Type;
        return null;
    }
}
