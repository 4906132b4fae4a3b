namespace Ixrito.Drayage.Application;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

using Ixrito.Application.Relay;

[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class LineTerminalStoreRelayClient : ILineTerminalStore
{
    private const string __Module = "drayage";
    private const string __Port = "ILineTerminalStore";

    private readonly RelayClient __relay;

    public LineTerminalStoreRelayClient(RelayClient relay)
    {
        __relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<IReadOnlyList<LineTerminal>> ILineTerminalStore.ListAsync(CancellationToken ct)
    {
        return __relay.InvokeAsync<IReadOnlyList<LineTerminal>>(__Module, __Port, "ListAsync",
            RelayArgs.None, __T0, __Declared, ct);
    }

    Task ILineTerminalStore.SaveAsync(LineTerminal link, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "SaveAsync",
            new RelayArgs().Add<LineTerminal>("link", link, __T1).Build(),
            __Declared, ct);
    }

    Task ILineTerminalStore.DeleteForLineAsync(string lineOrganizationId, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteForLineAsync",
            new RelayArgs().Add<string>("lineOrganizationId", lineOrganizationId, __T2).Build(),
            __Declared, ct);
    }

    Task ILineTerminalStore.DeleteForTerminalAsync(string terminalId, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteForTerminalAsync",
            new RelayArgs().Add<string>("terminalId", terminalId, __T2).Build(),
            __Declared, ct);
    }

    Task ILineTerminalStore.DeleteAsync(string id, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteAsync",
            new RelayArgs().Add<string>("id", id, __T2).Build(),
            __Declared, ct);
    }

    private static Exception __Declared(RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    private static readonly JsonTypeInfo<IReadOnlyList<LineTerminal>> __T0 = RelayJsonTypes.Require<IReadOnlyList<LineTerminal>>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<LineTerminal> __T1 = RelayJsonTypes.Require<LineTerminal>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<string> __T2 = RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
}

[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class LineTerminalStoreRelayDispatcher : IRelayDispatcher
{
    public string Module => "drayage";

    public string Port => "ILineTerminalStore";

    public IReadOnlyCollection<string> Methods => __methods;

    public bool IsStream(string method) => false;

    private static ILineTerminalStore Resolve(IServiceProvider services)
    {
        return (ILineTerminalStore)(services.GetService(typeof(ILineTerminalStore))
            ?? throw new InvalidOperationException("ILineTerminalStore is not composed on this server."));
    }

    public async Task<JsonElement?> InvokeAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "ListAsync":
            {
                IReadOnlyList<LineTerminal> links = await Resolve(services).ListAsync(ct).ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(links, __T0);
            }
            case "SaveAsync":
            {
                LineTerminal link = RelayArgs.Read<LineTerminal>(args, "link", __T1);
                await Resolve(services).SaveAsync(link, ct).ConfigureAwait(false);
                return null;
            }
            case "DeleteForLineAsync":
            {
                string lineOrganizationId = RelayArgs.Read<string>(args, "lineOrganizationId", __T2);
                await Resolve(services).DeleteForLineAsync(lineOrganizationId, ct).ConfigureAwait(false);
                return null;
            }
            case "DeleteForTerminalAsync":
            {
                string terminalId = RelayArgs.Read<string>(args, "terminalId", __T2);
                await Resolve(services).DeleteForTerminalAsync(terminalId, ct).ConfigureAwait(false);
                return null;
            }
            case "DeleteAsync":
            {
                string id = RelayArgs.Read<string>(args, "id", __T2);
                await Resolve(services).DeleteAsync(id, ct).ConfigureAwait(false);
                return null;
            }
            default:
                throw new InvalidOperationException("ILineTerminalStore has no relayed method " + method + ".");
        }
    }

    public IAsyncEnumerable<JsonElement> StreamAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        throw new InvalidOperationException("ILineTerminalStore has no relayed stream " + method + ".");
    }

    public RelayFault Describe(Exception exception)
    {
        return null;
    }

    private static readonly JsonTypeInfo<IReadOnlyList<LineTerminal>> __T0 = RelayJsonTypes.Require<IReadOnlyList<LineTerminal>>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<LineTerminal> __T1 = RelayJsonTypes.Require<LineTerminal>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<string> __T2 = RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly string[] __methods = { "ListAsync", "SaveAsync", "DeleteForLineAsync", "DeleteForTerminalAsync", "DeleteAsync" };
}
