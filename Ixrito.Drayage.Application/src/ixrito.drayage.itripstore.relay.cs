namespace Ixrito.Drayage.Application;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

using Ixrito.Application.Relay;

[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class TripStoreRelayClient : ITripStore
{
    private const string __Module = "drayage";
    private const string __Port = "ITripStore";

    private readonly RelayClient __relay;

    public TripStoreRelayClient(RelayClient relay)
    {
        __relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<IReadOnlyList<Trip>> ITripStore.ListAsync(CancellationToken ct)
    {
        return __relay.InvokeAsync<IReadOnlyList<Trip>>(__Module, __Port, "ListAsync",
            RelayArgs.None, __T0, __Declared, ct);
    }

    Task<IReadOnlyList<Trip>> ITripStore.ForOrderAsync(string orderRef, CancellationToken ct)
    {
        return __relay.InvokeAsync<IReadOnlyList<Trip>>(__Module, __Port, "ForOrderAsync",
            new RelayArgs().Add<string>("orderRef", orderRef, __T1).Build(),
            __T0, __Declared, ct);
    }

    Task ITripStore.SaveAsync(Trip trip, bool create, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "SaveAsync",
            new RelayArgs().Add<Trip>("trip", trip, __T2).Add<bool>("create", create, __T3).Build(),
            __Declared, ct);
    }

    Task<string> ITripStore.NextReferenceAsync(CancellationToken ct)
    {
        return __relay.InvokeAsync<string>(__Module, __Port, "NextReferenceAsync",
            RelayArgs.None, __T1, __Declared, ct);
    }

    Task ITripStore.DeleteAsync(string reference, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteAsync",
            new RelayArgs().Add<string>("reference", reference, __T1).Build(),
            __Declared, ct);
    }

    private static Exception __Declared(RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    private static readonly JsonTypeInfo<IReadOnlyList<Trip>> __T0 = RelayJsonTypes.Require<IReadOnlyList<Trip>>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<string> __T1 = RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<Trip> __T2 = RelayJsonTypes.Require<Trip>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<bool> __T3 = RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
}
