/*
 * Carries IContainerStore calls across the relay in both directions. ContainerStoreRelayClient
 * implements the interface by turning each call into a RelayClient.InvokeAsync request tagged with
 * module "drayage", port "IContainerStore" and the method name, with arguments packed under fixed
 * names. ContainerStoreRelayDispatcher takes such a request by method name, reads the same
 * argument names back out of the JSON, resolves the real IContainerStore from the service provider
 * and serializes any result. Both classes take their JSON type information from
 * DrayageRelayJson.Default, so names and shapes on the two sides must be changed together.
 */
namespace Ixrito.Drayage.Application;

using System.Text.Json;

[global::System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class ContainerStoreRelayClient : global::Ixrito.Drayage.Application.IContainerStore
{
    /// <summary>
    /// The relay every interface call is forwarded to; it is set once in the constructor, and a
    /// null argument throws ArgumentNullException, so it is never null afterwards.
    /// </summary>
    private readonly global::Ixrito.Application.Relay.RelayClient __relay;

    public ContainerStoreRelayClient(global::Ixrito.Application.Relay.RelayClient relay) =>
        __relay = relay ?? throw new System.ArgumentNullException(nameof(relay));

    /// <summary>
    /// These two values equal the dispatcher's Module and Port below; every request from this
    /// client carries them, so changing one side alone leaves the two sides disagreeing.
    /// </summary>
    private const string __Module = "drayage";
    private const string __Port = "IContainerStore";

    /// <summary>
    /// Sends the number under the argument name "num", which the dispatcher's GetAsync case reads
    /// back with the same name and string type info; the reply is read as a Container through __T1,
    /// and any fault goes through __Declared.
    /// </summary>
    global::System.Threading.Tasks.Task<global::Ixrito.Drayage.Application.Container> global::Ixrito.Drayage.Application.IContainerStore.GetAsync(string num, global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync<global::Ixrito.Drayage.Application.Container>(__Module, __Port, "GetAsync", new global::Ixrito.Application.Relay.RelayArgs().Add("num", num, __T0).Build(), __T1, __Declared, ct);
    }
    /// <summary>
    /// The method takes no arguments, so RelayArgs.None is passed instead of a built argument set;
    /// the reply is read as a list through __T2.
    /// </summary>
    global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Container>> global::Ixrito.Drayage.Application.IContainerStore.ListAsync(global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Container>>(__Module, __Port, "ListAsync", global::Ixrito.Application.Relay.RelayArgs.None, __T2, __Declared, ct);
    }
    /// <summary>
    /// Packs the container and the create flag under "container" and "create". This uses the
    /// InvokeAsync overload with no result type, matching the dispatcher, which returns null for
    /// this method.
    /// </summary>
    global::System.Threading.Tasks.Task global::Ixrito.Drayage.Application.IContainerStore.SaveAsync(global::Ixrito.Drayage.Application.Container container, bool create, global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "SaveAsync", new global::Ixrito.Application.Relay.RelayArgs().Add("container", container, __T1).Add("create", create, __T3).Build(), __Declared, ct);
    }
    /// <summary>
    /// Same argument shape as GetAsync, but no result is read back.
    /// </summary>
    global::System.Threading.Tasks.Task global::Ixrito.Drayage.Application.IContainerStore.DeleteAsync(string num, global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteAsync", new global::Ixrito.Application.Relay.RelayArgs().Add("num", num, __T0).Build(), __Declared, ct);
    }

    /// <summary>
    /// Passed to every InvokeAsync call as the fault mapper; it reads the fault's Type and returns
    /// null for every fault, so no relay fault is turned into a specific exception here.
    /// </summary>
    private static global::System.Exception? __Declared(global::Ixrito.Application.Relay.RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    /// <summary>
    /// Type info for each value crossing the relay, fetched once per type from
    /// DrayageRelayJson.Default. __T1 serves both as the SaveAsync argument and the GetAsync
    /// result, so a Container has one JSON shape in both directions.
    /// </summary>
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> __T0 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.Container> __T1 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::Ixrito.Drayage.Application.Container>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Container>> __T2 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Container>>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> __T3 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
}

/// <summary>
/// Server side of the same port: it is given a method name and a JSON object of arguments, calls
/// the real IContainerStore and returns the result as JSON.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class ContainerStoreRelayDispatcher : global::Ixrito.Application.Relay.IRelayDispatcher
{
    public string Module => "drayage";
    public string Port => "IContainerStore";

    /// <summary>
    /// Lists the same four names as the switch in InvokeAsync; a method added to one must be added
    /// to the other.
    /// </summary>
    public global::System.Collections.Generic.IReadOnlyCollection<string> Methods => __methods;

    /// <summary>
    /// No method of this port streams, so every name answers false.
    /// </summary>
    public bool IsStream(string method) => false;

    /// <summary>
    /// Looks the store up in the provider on each call rather than holding it, so the instance
    /// comes from whatever provider the caller passes. If nothing is registered, the call fails
    /// with InvalidOperationException instead of a null reference.
    /// </summary>
    private static global::Ixrito.Drayage.Application.IContainerStore __Resolve(global::System.IServiceProvider services) =>
        (global::Ixrito.Drayage.Application.IContainerStore?)services.GetService(typeof(global::Ixrito.Drayage.Application.IContainerStore))
        ?? throw new System.InvalidOperationException("IContainerStore is not composed on this server.");

    /// <summary>
    /// Each case reads its arguments by the names the client used, awaits the store, and returns
    /// either the serialized result or null for methods with no result. For example, "DeleteAsync"
    /// with args holding a "num" string reads that string, calls DeleteAsync on the resolved store
    /// and returns null.
    /// </summary>
    public async global::System.Threading.Tasks.Task<JsonElement?> InvokeAsync(global::System.IServiceProvider services, string method, JsonElement args, global::System.Threading.CancellationToken ct)
    {
        switch (method)
        {
            case "GetAsync":
                {
                    var __num = global::Ixrito.Application.Relay.RelayArgs.Read<string>(args, "num", __T0);
                    // ConfigureAwait(false) lets the continuation run without returning to a
                    // captured synchronization context.
                    var __result = await __Resolve(services).GetAsync(__num, ct).ConfigureAwait(false);
                    // Serialized with the same Container type info the client reads the reply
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
                    var __container = global::Ixrito.Application.Relay.RelayArgs.Read<global::Ixrito.Drayage.Application.Container>(args, "container", __T1);
                    // The flag is read as a bool through __T3, the same type info the client wrote
                    // it with.
                    var __create = global::Ixrito.Application.Relay.RelayArgs.Read<bool>(args, "create", __T3);
                    await __Resolve(services).SaveAsync(__container, __create, ct).ConfigureAwait(false);
                    return null;
                }
            case "DeleteAsync":
                {
                    var __num = global::Ixrito.Application.Relay.RelayArgs.Read<string>(args, "num", __T0);
                    await __Resolve(services).DeleteAsync(__num, ct).ConfigureAwait(false);
                    return null;
                }
            // Any name outside the four cases fails here, with the name in the message.
            default:
                throw new System.InvalidOperationException("IContainerStore has no relayed method " + method + ".");
        }
    }

    /// <summary>
    /// Always throws, since IsStream reports false for every method.
    /// </summary>
    public global::System.Collections.Generic.IAsyncEnumerable<JsonElement> StreamAsync(global::System.IServiceProvider services, string method, JsonElement args, global::System.Threading.CancellationToken ct)
    {
        throw new System.InvalidOperationException("IContainerStore has no relayed stream " + method + ".");
    }

    /// <summary>
    /// Returns null for every exception, so no exception from the store is described as a relay
    /// fault here.
    /// </summary>
    public global::Ixrito.Application.Relay.RelayFault? Describe(System.Exception exception) => null;

    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> __T0 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.Container> __T1 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::Ixrito.Drayage.Application.Container>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Container>> __T2 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.Container>>(DrayageRelayJson.Default);
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> __T3 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
    /// <summary>
    /// The names a peer may call; they are the same strings the client sends as method names.
    /// </summary>
    private static readonly string[] __methods = new[] { "GetAsync", "ListAsync", "SaveAsync", "DeleteAsync" };
}
