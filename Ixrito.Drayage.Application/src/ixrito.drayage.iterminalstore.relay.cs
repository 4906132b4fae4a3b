namespace Ixrito.Drayage.Application;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

using Ixrito.Application.Relay;

[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class TerminalStoreRelayClient : ITerminalStore
{
    private const string __Module = "drayage";
    private const string __Port = "ITerminalStore";

    private readonly RelayClient __relay;

    public TerminalStoreRelayClient(RelayClient relay)
    {
        __relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<Terminal> ITerminalStore.GetAsync(string id, CancellationToken ct)
    {
        return __relay.InvokeAsync<Terminal>(__Module, __Port, "GetAsync",
            new RelayArgs().Add<string>("id", id, __T0).Build(),
            __T1, __Declared, ct);
    }

    Task<IReadOnlyList<Terminal>> ITerminalStore.ListAsync(CancellationToken ct)
    {
        return __relay.InvokeAsync<IReadOnlyList<Terminal>>(__Module, __Port, "ListAsync",
            RelayArgs.None, __T2, __Declared, ct);
    }

    Task<Terminal> ITerminalStore.SaveAsync(Terminal terminal, CancellationToken ct)
    {
        return __relay.InvokeAsync<Terminal>(__Module, __Port, "SaveAsync",
            new RelayArgs().Add<Terminal>("terminal", terminal, __T1).Build(),
            __T1, __Declared, ct);
    }

    Task ITerminalStore.DeleteAsync(string id, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteAsync",
            new RelayArgs().Add<string>("id", id, __T0).Build(),
            __Declared, ct);
    }

    private static Exception __Declared(RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    private static readonly JsonTypeInfo<string> __T0 = RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<Terminal> __T1 = RelayJsonTypes.Require<Terminal>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<IReadOnlyList<Terminal>> __T2 = RelayJsonTypes.Require<IReadOnlyList<Terminal>>(DrayageRelayJson.Default);
}

[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class TerminalStoreRelayDispatcher : IRelayDispatcher
{
    public string Module => "drayage";

    public string Port => "ITerminalStore";

    public IReadOnlyCollection<string> Methods => __methods;

    public bool IsStream(string method) => false;

    private static ITerminalStore Resolve(IServiceProvider services)
    {
        return (ITerminalStore)(services.GetService(typeof(ITerminalStore))
            ?? throw new InvalidOperationException("ITerminalStore is not composed on this server."));
    }

    public async Task<JsonElement?> InvokeAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "GetAsync":
            {
                string id = RelayArgs.Read<string>(args, "id", __T0);
                Terminal terminal = await Resolve(services).GetAsync(id, ct).ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(terminal, __T1);
            }
            case "ListAsync":
            {
                IReadOnlyList<Terminal> terminals = await Resolve(services).ListAsync(ct).ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(terminals, __T2);
            }
            case "SaveAsync":
            {
                Terminal terminal = RelayArgs.Read<Terminal>(args, "terminal", __T1);
                Terminal saved = await Resolve(services).SaveAsync(terminal, ct).ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(saved, __T1);
            }
            case "DeleteAsync":
            {
                string id = RelayArgs.Read<string>(args, "id", __T0);
                await Resolve(services).DeleteAsync(id, ct).ConfigureAwait(false);
                return null;
            }
            default:
                throw new InvalidOperationException("ITerminalStore has no relayed method " + method + ".");
        }
    }

    public IAsyncEnumerable<JsonElement> StreamAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        throw new InvalidOperationException("ITerminalStore has no relayed stream " + method + ".");
    }

    public RelayFault Describe(Exception exception)
    {
        return null;
    }

    private static readonly JsonTypeInfo<string> __T0 = RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<Terminal> __T1 = RelayJsonTypes.Require<Terminal>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<IReadOnlyList<Terminal>> __T2 = RelayJsonTypes.Require<IReadOnlyList<Terminal>>(DrayageRelayJson.Default);
    private static readonly string[] __methods = { "GetAsync", "ListAsync", "SaveAsync", "DeleteAsync" };
}
