/*
 * Relays ICountryDirectory, a port with a single call, ListAsync. CountryDirectoryRelayClient
 * forwards that call through RelayClient with module "drayage", port "ICountryDirectory" and no
 * arguments, and reads the reply as a list of IsoCountry. CountryDirectoryRelayDispatcher receives
 * the call by name, resolves the directory from the service provider and serializes its list with
 * the same type info from DrayageRelayJson.Default.
 */
namespace Ixrito.Drayage.Application;

using System.Text.Json;

[global::System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class CountryDirectoryRelayClient : global::Ixrito.Drayage.Application.ICountryDirectory
{
    /// <summary>
    /// Set from the constructor argument; a null relay throws ArgumentNullException.
    /// </summary>
    private readonly global::Ixrito.Application.Relay.RelayClient __relay;

    public CountryDirectoryRelayClient(global::Ixrito.Application.Relay.RelayClient relay) =>
        __relay = relay ?? throw new System.ArgumentNullException(nameof(relay));

    private const string __Module = "drayage";
    /// <summary>
    /// Must equal the dispatcher's Port value for requests from this client to match that
    /// dispatcher.
    /// </summary>
    private const string __Port = "ICountryDirectory";

    /// <summary>
    /// With no parameters, RelayArgs.None is sent; __T0 reads the reply, and __Declared handles
    /// faults.
    /// </summary>
    global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.IsoCountry>> global::Ixrito.Drayage.Application.ICountryDirectory.ListAsync(global::System.Threading.CancellationToken ct)
    {
        return __relay.InvokeAsync<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.IsoCountry>>(__Module, __Port, "ListAsync", global::Ixrito.Application.Relay.RelayArgs.None, __T0, __Declared, ct);
    }

    /// <summary>
    /// Reads the fault's Type and returns null for every fault, so no fault is mapped to a declared
    /// exception.
    /// </summary>
    private static global::System.Exception? __Declared(global::Ixrito.Application.Relay.RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    /// <summary>
    /// The only type info the client needs, since its one method has no arguments.
    /// </summary>
    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.IsoCountry>> __T0 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.IsoCountry>>(DrayageRelayJson.Default);
}

[global::System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class CountryDirectoryRelayDispatcher : global::Ixrito.Application.Relay.IRelayDispatcher
{
    public string Module => "drayage";
    public string Port => "ICountryDirectory";

    public global::System.Collections.Generic.IReadOnlyCollection<string> Methods => __methods;

    public bool IsStream(string method) => false;

    /// <summary>
    /// Resolved per call from the caller's provider; throws InvalidOperationException when no
    /// ICountryDirectory is registered there.
    /// </summary>
    private static global::Ixrito.Drayage.Application.ICountryDirectory __Resolve(global::System.IServiceProvider services) =>
        (global::Ixrito.Drayage.Application.ICountryDirectory?)services.GetService(typeof(global::Ixrito.Drayage.Application.ICountryDirectory))
        ?? throw new System.InvalidOperationException("ICountryDirectory is not composed on this server.");

    /// <summary>
    /// Only "ListAsync" is accepted, and args is not read because the method takes none.
    /// </summary>
    public async global::System.Threading.Tasks.Task<JsonElement?> InvokeAsync(global::System.IServiceProvider services, string method, JsonElement args, global::System.Threading.CancellationToken ct)
    {
        switch (method)
        {
            case "ListAsync":
                {
                    var __result = await __Resolve(services).ListAsync(ct).ConfigureAwait(false);
                    // Serialized with the same list type info the client reads the reply with.
                    return JsonSerializer.SerializeToElement(__result, __T0);
                }
            default:
                // Any other name throws, with the name in the message.
                throw new System.InvalidOperationException("ICountryDirectory has no relayed method " + method + ".");
        }
    }

    public global::System.Collections.Generic.IAsyncEnumerable<JsonElement> StreamAsync(global::System.IServiceProvider services, string method, JsonElement args, global::System.Threading.CancellationToken ct)
    {
        // Always throws, since IsStream is false for every name.
        throw new System.InvalidOperationException("ICountryDirectory has no relayed stream " + method + ".");
    }

    /// <summary>
    /// Returns null for every exception, so none is described as a relay fault.
    /// </summary>
    public global::Ixrito.Application.Relay.RelayFault? Describe(System.Exception exception) => null;

    private static readonly global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.IsoCountry>> __T0 = global::Ixrito.Application.Relay.RelayJsonTypes.Require<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.IsoCountry>>(DrayageRelayJson.Default);
    /// <summary>
    /// Holds the one name the switch handles; the two must stay in step.
    /// </summary>
    private static readonly string[] __methods = new[] { "ListAsync" };
}
