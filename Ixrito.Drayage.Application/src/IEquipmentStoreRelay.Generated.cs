/*
 * Relays IEquipmentStore calls, with units keyed by a number string. EquipmentStoreRelayClient
 * implements the interface by forwarding each call to RelayClient.InvokeAsync under module
 * "drayage" and port "IEquipmentStore", with the method name and arguments stored under fixed
 * names. EquipmentStoreRelayDispatcher switches on the method name, reads the arguments back under
 * the same names, resolves IEquipmentStore from the service provider and returns the serialized
 * result, or null for methods with none. Type info for both sides comes from
 * DrayageRelayJson.Default, so argument names and types must change on both sides at once.
 */
namespace Ixrito.Drayage.Application;

using System.Text.Json;

[global::System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class EquipmentStoreRelayClient : global::Ixrito.Drayage.Application.IEquipmentStore
{
    /// <summary>
    /// The relay all calls go through; a null constructor argument throws ArgumentNullException, so
    /// the field is always set.
    /// </summary>
    private readonly global::Ixrito.Application.Relay.RelayClient __relay;

    public EquipmentStoreRelayClient(global::Ixrito.Application.Relay.RelayClient relay) =>
        __relay = relay ?? throw new System.ArgumentNullException(nameof(relay));

    /// <summary>
    /// Match the dispatcher's Module and Port values; the two sides agree on the port only while
    /// these stay equal.
    /// </summary>
    private const string __Module = "drayage";
    private const string __Port = "IEquipmentStore";

    /// <summary>
    /// Sends the number under "num" with string type info; the reply is read as an EquipmentUnit
    /// through __T1, and faults go through __Declared.
    /// </summary>
    global::System.Threading.Tasks.Task<global::Ixrito.Drayage.Application.EquipmentUnit> global::Ixrito.Drayage.Application.IEquipmentStore.GetAsync(string num, global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync<global::Ixrito.Drayage.Application.EquipmentUnit>(__Module, __Port, "GetAsync", new global::Ixrito.Application.Relay.RelayArgs().Add("num", num, __T0).Build(), __T1, __Declared, ct);
    }
    /// <summary>
    /// No arguments, so RelayArgs.None is sent; the reply is read as a list through __T2.
    /// </summary>
    global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.EquipmentUnit>> global::Ixrito.Drayage.Application.IEquipmentStore.ListAsync(global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.EquipmentUnit>>(__Module, __Port, "ListAsync", global::Ixrito.Application.Relay.RelayArgs.None, __T2, __Declared, ct);
    }
    /// <summary>
    /// The unit travels under "unit" and the flag under "create", the names the dispatcher reads.
    /// The no-result overload matches the dispatcher's null return.
    /// </summary>
    global::System.Threading.Tasks.Task global::Ixrito.Drayage.Application.IEquipmentStore.SaveAsync(global::Ixrito.Drayage.Application.EquipmentUnit unit, bool create, global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "SaveAsync", new global::Ixrito.Application.Relay.RelayArgs().Add("unit", unit, __T1).Add("create", create, __T3).Build(), __Declared, ct);
    }
    /// <summary>
    /// Sends the same "num" argument as GetAsync but reads no result.
    /// </summary>
    global::System.Threading.Tasks.Task global::Ixrito.Drayage.Application.IEquipmentStore.DeleteAsync(string num, global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteAsync", new global::Ixrito.Application.Relay.RelayArgs().Add("num", num, __T0).Build(), __Declared, ct);
    }

    /// <summary>
    /// The fault mapper for every call reads the fault's Type and returns null for every fault, so
    /// no fault is turned into a declared exception here.
    /// </summary>
    private static global::System.Exception? __Declared(global::Ixrito.Application.Relay.RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    /// <summary>
    /// Each type's info is fetched once from DrayageRelayJson.Default. __T1 both writes a unit for
    /// SaveAsync and reads one from GetAsync, so an EquipmentUnit has one JSON shape both ways.
    /// </summary>
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> __T0 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.EquipmentUnit> __T1 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::Ixrito.Drayage.Application.EquipmentUnit>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.EquipmentUnit>> __T2 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.EquipmentUnit>>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> __T3 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
}

/// <summary>
/// Receiving side of the IEquipmentStore port: it turns a method name and JSON arguments into a
/// call on the registered store.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class EquipmentStoreRelayDispatcher : global::Ixrito.Application.Relay.IRelayDispatcher
{
    public string Module => "drayage";
    public string Port => "IEquipmentStore";

    /// <summary>
    /// The same four names the switch handles; both must change together.
    /// </summary>
    public global::System.Collections.Generic.IReadOnlyCollection<string> Methods => __methods;

    /// <summary>
    /// This port has no streaming methods, so every name gives false.
    /// </summary>
    public bool IsStream(string method) => false;

    /// <summary>
    /// Fetched from the caller's provider on each call; if no IEquipmentStore is registered, it
    /// throws InvalidOperationException rather than passing on null.
    /// </summary>
    private static global::Ixrito.Drayage.Application.IEquipmentStore __Resolve(global::System.IServiceProvider services) =>
        (global::Ixrito.Drayage.Application.IEquipmentStore?)services.GetService(typeof(global::Ixrito.Drayage.Application.IEquipmentStore))
        ?? throw new System.InvalidOperationException("IEquipmentStore is not composed on this server.");

    /// <summary>
    /// Each case reads arguments under the client's names, awaits the store and returns serialized
    /// output or null. For example, "SaveAsync" reads "unit" with __T1 and "create" with __T3,
    /// awaits SaveAsync and returns null.
    /// </summary>
    public async global::System.Threading.Tasks.Task<JsonElement?> InvokeAsync(global::System.IServiceProvider services, string method, JsonElement args, global::System.Threading.CancellationToken ct)
    {
        switch (method)
        {
            case "GetAsync":
                {
                    var __num = global::Ixrito.Application.Relay.RelayArgs.Read<string>(args, "num", __T0);
                    // ConfigureAwait(false) keeps the continuation from resuming on a captured
                    // synchronization context.
                    var __result = await __Resolve(services).GetAsync(__num, ct).ConfigureAwait(false);
                    // Serialized with the same EquipmentUnit type info the client reads the reply
                    // with.
                    return JsonSerializer.SerializeToElement(__result, __T1);
                }
            case "ListAsync":
                {
                    var __result = await __Resolve(services).ListAsync(ct).ConfigureAwait(false);
                    return JsonSerializer.SerializeToElement(__result, __T2);
                }
            case "SaveAsync":
                {
                    var __unit = global::Ixrito.Application.Relay.RelayArgs.Read<global::Ixrito.Drayage.Application.EquipmentUnit>(args, "unit", __T1);
                    // Read with the bool type info the client used when writing the flag.
                    var __create = global::Ixrito.Application.Relay.RelayArgs.Read<bool>(args, "create", __T3);
                    await __Resolve(services).SaveAsync(__unit, __create, ct).ConfigureAwait(false);
                    return null;
                }
            case "DeleteAsync":
                {
                    // Read under "num", the name the client's DeleteAsync writes.
                    var __num = global::Ixrito.Application.Relay.RelayArgs.Read<string>(args, "num", __T0);
                    await __Resolve(services).DeleteAsync(__num, ct).ConfigureAwait(false);
                    return null;
                }
            default:
                // Any other name fails, with the name in the message.
                throw new System.InvalidOperationException("IEquipmentStore has no relayed method " + method + ".");
        }
    }

    public global::System.Collections.Generic.IAsyncEnumerable<JsonElement> StreamAsync(global::System.IServiceProvider services, string method, JsonElement args, global::System.Threading.CancellationToken ct)
    {
        // Always throws; IsStream is false for every method.
        throw new System.InvalidOperationException("IEquipmentStore has no relayed stream " + method + ".");
    }

    /// <summary>
    /// Returns null for every exception, so no store exception is described as a relay fault.
    /// </summary>
    public global::Ixrito.Application.Relay.RelayFault? Describe(System.Exception exception) => null;

    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> __T0 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.EquipmentUnit> __T1 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::Ixrito.Drayage.Application.EquipmentUnit>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.EquipmentUnit>> __T2 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.EquipmentUnit>>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> __T3 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
    /// <summary>
    /// The callable names, equal to the method names the client sends.
    /// </summary>
    private static readonly string[] __methods = new[] { "GetAsync", "ListAsync", "SaveAsync", "DeleteAsync" };
}
