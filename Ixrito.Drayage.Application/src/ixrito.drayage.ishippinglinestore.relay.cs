namespace Ixrito.Drayage.Application;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

using Ixrito.Application.Relay;

[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class ShippingLineStoreRelayClient : IShippingLineStore
{
    private const string __Module = "drayage";
    private const string __Port = "IShippingLineStore";

    private readonly RelayClient __relay;

    public ShippingLineStoreRelayClient(RelayClient relay)
    {
        __relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<ShippingLine> IShippingLineStore.GetAsync(string organizationId, CancellationToken ct)
    {
        return __relay.InvokeAsync<ShippingLine>(__Module, __Port, "GetAsync",
            new RelayArgs().Add<string>("organizationId", organizationId, __T0).Build(),
            __T1, __Declared, ct);
    }

    Task<IReadOnlyList<ShippingLine>> IShippingLineStore.ListAsync(CancellationToken ct)
    {
        return __relay.InvokeAsync<IReadOnlyList<ShippingLine>>(__Module, __Port, "ListAsync",
            RelayArgs.None, __T2, __Declared, ct);
    }

    Task IShippingLineStore.SaveAsync(ShippingLine line, bool create, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "SaveAsync",
            new RelayArgs().Add<ShippingLine>("line", line, __T1).Add<bool>("create", create, __T3).Build(),
            __Declared, ct);
    }

    Task IShippingLineStore.DeleteAsync(string organizationId, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteAsync",
            new RelayArgs().Add<string>("organizationId", organizationId, __T0).Build(),
            __Declared, ct);
    }

    private static Exception __Declared(RelayFault fault)
    {
        _ = fault.Type;
        return null;
    }

    private static readonly JsonTypeInfo<string> __T0 = RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<ShippingLine> __T1 = RelayJsonTypes.Require<ShippingLine>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<IReadOnlyList<ShippingLine>> __T2 = RelayJsonTypes.Require<IReadOnlyList<ShippingLine>>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<bool> __T3 = RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
}

[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class ShippingLineStoreRelayDispatcher : IRelayDispatcher
{
    public string Module => "drayage";

    public string Port => "IShippingLineStore";

    public IReadOnlyCollection<string> Methods => __methods;

    public bool IsStream(string method) => false;

    private static IShippingLineStore Resolve(IServiceProvider services)
    {
        return (IShippingLineStore)(services.GetService(typeof(IShippingLineStore))
            ?? throw new InvalidOperationException("IShippingLineStore is not composed on this server."));
    }

    public async Task<JsonElement?> InvokeAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "GetAsync":
            {
                string organizationId = RelayArgs.Read<string>(args, "organizationId", __T0);
                ShippingLine line = await Resolve(services).GetAsync(organizationId, ct).ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(line, __T1);
            }
            case "ListAsync":
            {
                IReadOnlyList<ShippingLine> lines = await Resolve(services).ListAsync(ct).ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(lines, __T2);
            }
            case "SaveAsync":
            {
                ShippingLine line = RelayArgs.Read<ShippingLine>(args, "line", __T1);
                bool create = RelayArgs.Read<bool>(args, "create", __T3);
                await Resolve(services).SaveAsync(line, create, ct).ConfigureAwait(false);
                return null;
            }
            case "DeleteAsync":
            {
                string organizationId = RelayArgs.Read<string>(args, "organizationId", __T0);
                await Resolve(services).DeleteAsync(organizationId, ct).ConfigureAwait(false);
                return null;
            }
            default:
                throw new InvalidOperationException("IShippingLineStore has no relayed method " + method + ".");
        }
    }

    public IAsyncEnumerable<JsonElement> StreamAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        throw new InvalidOperationException("IShippingLineStore has no relayed stream " + method + ".");
    }

    public RelayFault Describe(Exception exception)
    {
        return null;
    }

    private static readonly JsonTypeInfo<string> __T0 = RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<ShippingLine> __T1 = RelayJsonTypes.Require<ShippingLine>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<IReadOnlyList<ShippingLine>> __T2 = RelayJsonTypes.Require<IReadOnlyList<ShippingLine>>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<bool> __T3 = RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
    private static readonly string[] __methods = { "GetAsync", "ListAsync", "SaveAsync", "DeleteAsync" };
}
