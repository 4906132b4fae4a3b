/*
 * Carries IDriverStore calls over the relay, with drivers keyed by an organization id string.
 * DriverStoreRelayClient implements the interface by sending each call to RelayClient.InvokeAsync
 * with module "drayage", port "IDriverStore", the method name and named arguments.
 * DriverStoreRelayDispatcher matches the method name, reads the arguments back by those names,
 * resolves IDriverStore from the service provider and returns the result as JSON, or null when the
 * method has none. Both sides draw their type info from DrayageRelayJson.Default, so argument
 * names and types must agree on both sides.
 */
namespace Ixrito.Drayage.Application;

using System.Text.Json;

[global::System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class DriverStoreRelayClient : global::Ixrito.Drayage.Application.IDriverStore
{
    /// <summary>
    /// Every call is forwarded through this relay; the constructor rejects null with
    /// ArgumentNullException.
    /// </summary>
    private readonly global::Ixrito.Application.Relay.RelayClient __relay;

    public DriverStoreRelayClient(global::Ixrito.Application.Relay.RelayClient relay) =>
        __relay = relay ?? throw new System.ArgumentNullException(nameof(relay));

    /// <summary>
    /// These must equal the dispatcher's Module and Port values, which identify this port on the
    /// other side.
    /// </summary>
    private const string __Module = "drayage";
    private const string __Port = "IDriverStore";

    /// <summary>
    /// The id travels under "organizationId", the name the dispatcher reads; the reply is read as a
    /// DrayageDriver through __T1.
    /// </summary>
    global::System.Threading.Tasks.Task<global::Ixrito.Drayage.Application.DrayageDriver> global::Ixrito.Drayage.Application.IDriverStore.GetAsync(string organizationId, global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync<global::Ixrito.Drayage.Application.DrayageDriver>(__Module, __Port, "GetAsync", new global::Ixrito.Application.Relay.RelayArgs().Add("organizationId", organizationId, __T0).Build(), __T1, __Declared, ct);
    }
    /// <summary>
    /// No arguments, so RelayArgs.None is sent; the reply is read as a list of drivers through
    /// __T2.
    /// </summary>
    global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.DrayageDriver>> global::Ixrito.Drayage.Application.IDriverStore.ListAsync(global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.DrayageDriver>>(__Module, __Port, "ListAsync", global::Ixrito.Application.Relay.RelayArgs.None, __T2, __Declared, ct);
    }
    /// <summary>
    /// The driver goes under "driver" and the flag under "create". No result type is given,
    /// matching the dispatcher's null return for this method.
    /// </summary>
    global::System.Threading.Tasks.Task global::Ixrito.Drayage.Application.IDriverStore.SaveAsync(global::Ixrito.Drayage.Application.DrayageDriver driver, bool create, global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "SaveAsync", new global::Ixrito.Application.Relay.RelayArgs().Add("driver", driver, __T1).Add("create", create, __T3).Build(), __Declared, ct);
    }
    /// <summary>
    /// Same single "organizationId" argument as GetAsync, with no result read back.
    /// </summary>
    global::System.Threading.Tasks.Task global::Ixrito.Drayage.Application.IDriverStore.DeleteAsync(string organizationId, global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteAsync", new global::Ixrito.Application.Relay.RelayArgs().Add("organizationId", organizationId, __T0).Build(), __Declared, ct);
    }

    /// <summary>
    /// Serves as the fault mapper for every call; it reads the fault's Type and returns null for
    /// every fault, so no fault becomes a declared exception here.
    /// </summary>
    private static global::System.Exception? __Declared(global::Ixrito.Application.Relay.RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    /// <summary>
    /// Fetched once per type from DrayageRelayJson.Default. __T1 is used both to send a driver and
    /// to read one back, so both directions share one DrayageDriver shape.
    /// </summary>
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> __T0 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.DrayageDriver> __T1 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::Ixrito.Drayage.Application.DrayageDriver>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.DrayageDriver>> __T2 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.DrayageDriver>>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> __T3 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
}

/// <summary>
/// Receiving side of the IDriverStore port: it maps a method name and its JSON arguments to a call
/// on the registered store.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class DriverStoreRelayDispatcher : global::Ixrito.Application.Relay.IRelayDispatcher
{
    public string Module => "drayage";
    public string Port => "IDriverStore";

    /// <summary>
    /// Holds the same four names the switch handles; keep them in step when adding or removing a
    /// method.
    /// </summary>
    public global::System.Collections.Generic.IReadOnlyCollection<string> Methods => __methods;

    /// <summary>
    /// None of the port's methods stream, so this is false for every name.
    /// </summary>
    public bool IsStream(string method) => false;

    /// <summary>
    /// The store is fetched from the provider passed with each call, not cached; a missing
    /// registration fails with InvalidOperationException naming the port.
    /// </summary>
    private static global::Ixrito.Drayage.Application.IDriverStore __Resolve(global::System.IServiceProvider services) =>
        (global::Ixrito.Drayage.Application.IDriverStore?)services.GetService(typeof(global::Ixrito.Drayage.Application.IDriverStore))
        ?? throw new System.InvalidOperationException("IDriverStore is not composed on this server.");

    /// <summary>
    /// Reads arguments by the names the client wrote, awaits the store and returns the serialized
    /// result, or null for SaveAsync and DeleteAsync. For example, "GetAsync" with an
    /// "organizationId" string reads the id, calls GetAsync and serializes the returned driver with
    /// __T1.
    /// </summary>
    public async global::System.Threading.Tasks.Task<JsonElement?> InvokeAsync(global::System.IServiceProvider services, string method, JsonElement args, global::System.Threading.CancellationToken ct)
    {
        switch (method)
        {
            case "GetAsync":
                {
                    var __organizationId = global::Ixrito.Application.Relay.RelayArgs.Read<string>(args, "organizationId", __T0);
                    // ConfigureAwait(false) avoids resuming on a captured synchronization context.
                    var __result = await __Resolve(services).GetAsync(__organizationId, ct).ConfigureAwait(false);
                    return JsonSerializer.SerializeToElement(__result, __T1);
                }
            case "ListAsync":
                {
                    var __result = await __Resolve(services).ListAsync(ct).ConfigureAwait(false);
                    // Serialized with the same list type info the client uses to read the reply.
                    return JsonSerializer.SerializeToElement(__result, __T2);
                }
            case "SaveAsync":
                {
                    var __driver = global::Ixrito.Application.Relay.RelayArgs.Read<global::Ixrito.Drayage.Application.DrayageDriver>(args, "driver", __T1);
                    // The flag is read with the bool type info the client wrote it with.
                    var __create = global::Ixrito.Application.Relay.RelayArgs.Read<bool>(args, "create", __T3);
                    await __Resolve(services).SaveAsync(__driver, __create, ct).ConfigureAwait(false);
                    return null;
                }
            case "DeleteAsync":
                {
                    // Read under the same "organizationId" name the client's DeleteAsync sends.
                    var __organizationId = global::Ixrito.Application.Relay.RelayArgs.Read<string>(args, "organizationId", __T0);
                    await __Resolve(services).DeleteAsync(__organizationId, ct).ConfigureAwait(false);
                    return null;
                }
            default:
                // Any name not listed above throws, with the name in the message.
                throw new System.InvalidOperationException("IDriverStore has no relayed method " + method + ".");
        }
    }

    public global::System.Collections.Generic.IAsyncEnumerable<JsonElement> StreamAsync(global::System.IServiceProvider services, string method, JsonElement args, global::System.Threading.CancellationToken ct)
    {
        // Always throws, because IsStream is false for every method.
        throw new System.InvalidOperationException("IDriverStore has no relayed stream " + method + ".");
    }

    /// <summary>
    /// Returns null for every exception, so no store exception is described as a relay fault.
    /// </summary>
    public global::Ixrito.Application.Relay.RelayFault? Describe(System.Exception exception) => null;

    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> __T0 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.DrayageDriver> __T1 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::Ixrito.Drayage.Application.DrayageDriver>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.DrayageDriver>> __T2 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.DrayageDriver>>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> __T3 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
    /// <summary>
    /// The callable names, identical to the method names the client sends.
    /// </summary>
    private static readonly string[] __methods = new[] { "GetAsync", "ListAsync", "SaveAsync", "DeleteAsync" };
}
