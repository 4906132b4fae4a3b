/*
 * Implements the appointment store by forwarding each call over a relay client instead of doing
 * the work locally. Every member sends the same module and port constants, its method name as a
 * string, its arguments packed into RelayArgs with a JSON type info per value, the fault mapper
 * __Declared and the caller's token. The type infos are static and shared by all instances; only
 * the relay is per instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using global::Ixrito.Application.Relay;
using global::System.Text.Json.Serialization.Metadata;

namespace Ixrito.Drayage.Application;

/// <summary>Relay-backed <see cref="global::Ixrito.Drayage.Application.IAppointmentStore"/>. Generated.</summary>
[global::System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class AppointmentStoreRelayClient : global::Ixrito.Drayage.Application.IAppointmentStore
{
    private const string __Module = "drayage";
    private const string __Port = "IAppointmentStore";

    private readonly global::Ixrito.Application.Relay.RelayClient __relay;

    public AppointmentStoreRelayClient(global::Ixrito.Application.Relay.RelayClient relay)
    {
        // A null relay fails here at construction rather than on the first call.
        __relay = relay ?? throw new global::System.ArgumentNullException(nameof(relay));
    }

    /// <summary>
    /// Explicit implementation, so these members are reachable only through an IAppointmentStore
    /// reference; with no arguments, RelayArgs.None is sent and __T0 describes the returned list.
    /// </summary>
    global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Appointment>> global::Ixrito.Drayage.Application.IAppointmentStore.ListAsync(global::System.Threading.CancellationToken ct) => __relay.InvokeAsync<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Appointment>>(__Module, __Port, "ListAsync", global::Ixrito.Application.Relay.RelayArgs.None, __T0, __Declared, ct);

    /// <summary>
    /// Arguments are added in declaration order under literal names, each with its own type info,
    /// so renaming a C# parameter leaves what is sent unchanged.
    /// </summary>
    global::System.Threading.Tasks.Task global::Ixrito.Drayage.Application.IAppointmentStore.SaveAsync(global::Ixrito.Drayage.Application.Appointment appointment, global::System.Boolean create, global::System.Threading.CancellationToken ct) => __relay.InvokeAsync(__Module, __Port, "SaveAsync", new global::Ixrito.Application.Relay.RelayArgs().Add<global::Ixrito.Drayage.Application.Appointment>("appointment", appointment, __T1).Add<global::System.Boolean>("create", create, __T2).Build(), __Declared, ct);

    global::System.Threading.Tasks.Task global::Ixrito.Drayage.Application.IAppointmentStore.DeleteAsync(global::System.String appointmentRef, global::System.Threading.CancellationToken ct) => __relay.InvokeAsync(__Module, __Port, "DeleteAsync", new global::Ixrito.Application.Relay.RelayArgs().Add<global::System.String>("appointmentRef", appointmentRef, __T3).Build(), __Declared, ct);

    /// <summary>
    /// Reuses __T3, the string type info, for the result here, as DeleteAsync does for its
    /// argument.
    /// </summary>
    global::System.Threading.Tasks.Task<global::System.String> global::Ixrito.Drayage.Application.IAppointmentStore.NextReferenceAsync(global::System.Threading.CancellationToken ct) => __relay.InvokeAsync<global::System.String>(__Module, __Port, "NextReferenceAsync", global::Ixrito.Application.Relay.RelayArgs.None, __T3, __Declared, ct);

    /// <summary>
    /// Fault mapper passed to every call; it reads the fault's type and returns null for every
    /// fault, so none is mapped to an exception here.
    /// </summary>
    private static global::System.Exception __Declared(global::Ixrito.Application.Relay.RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    /// <summary>
    /// Resolved once from the drayage JSON context; __T0 through __T3 cover every type the members
    /// above send or return.
    /// </summary>
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Appointment>> __T0 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Appointment>>(global::Ixrito.Drayage.Application.DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.Appointment> __T1 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::Ixrito.Drayage.Application.Appointment>(global::Ixrito.Drayage.Application.DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Boolean> __T2 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Boolean>(global::Ixrito.Drayage.Application.DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String> __T3 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.String>(global::Ixrito.Drayage.Application.DrayageRelayJson.Default);
}
