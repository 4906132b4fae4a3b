using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary><see cref="IQuoteStore"/> over the relay (generated).</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class QuoteStoreRelayClient : IQuoteStore
{
    private const string Module = "drayage";
    private const string Port = "IQuoteStore";

    private static readonly JsonTypeInfo<string> StringInfo =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<Quote> QuoteInfo =
        RelayJsonTypes.Require<Quote>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<IReadOnlyList<Quote>> QuoteListInfo =
        RelayJsonTypes.Require<IReadOnlyList<Quote>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<bool> BoolInfo =
        RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);

    private readonly RelayClient relay;

    public QuoteStoreRelayClient(RelayClient relay)
    {
        this.relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<Quote> IQuoteStore.GetAsync(string reference, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "GetAsync", new RelayArgs().Add("reference", reference, StringInfo).Build(),
            QuoteInfo, Declared, ct);

    Task<IReadOnlyList<Quote>> IQuoteStore.ListAsync(CancellationToken ct) =>
        relay.InvokeAsync(Module, Port, "ListAsync", RelayArgs.None, QuoteListInfo, Declared, ct);

    Task IQuoteStore.SaveAsync(Quote quote, bool create, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "SaveAsync",
            new RelayArgs().Add("quote", quote, QuoteInfo).Add("create", create, BoolInfo).Build(),
            Declared, ct);

    Task IQuoteStore.DeleteAsync(string reference, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "DeleteAsync", new RelayArgs().Add("reference", reference, StringInfo).Build(),
            Declared, ct);

    Task<string> IQuoteStore.NextReferenceAsync(CancellationToken ct) =>
        relay.InvokeAsync(Module, Port, "NextReferenceAsync", RelayArgs.None, StringInfo, Declared, ct);

    private static Exception? Declared(RelayFault fault) => null;
}

/// <summary><see cref="IQuoteStore"/> on the host (generated).</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class QuoteStoreRelayDispatcher : IRelayDispatcher
{
    private static readonly JsonTypeInfo<string> StringInfo =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<Quote> QuoteInfo =
        RelayJsonTypes.Require<Quote>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<IReadOnlyList<Quote>> QuoteListInfo =
        RelayJsonTypes.Require<IReadOnlyList<Quote>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<bool> BoolInfo =
        RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);

    private static readonly string[] MethodNames =
        ["GetAsync", "ListAsync", "SaveAsync", "DeleteAsync", "NextReferenceAsync"];

    public string Module => "drayage";

    public string Port => "IQuoteStore";

    public IReadOnlyCollection<string> Methods => MethodNames;

    public bool IsStream(string method) => false;

    public async Task<JsonElement?> InvokeAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "GetAsync":
            {
                var reference = RelayArgs.Read(args, "reference", StringInfo);
                var quote = await Resolve(services).GetAsync(reference, ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(quote, QuoteInfo);
            }
            case "ListAsync":
            {
                var quotes = await Resolve(services).ListAsync(ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(quotes, QuoteListInfo);
            }
            case "SaveAsync":
            {
                var quote = RelayArgs.Read(args, "quote", QuoteInfo);
                var create = RelayArgs.Read(args, "create", BoolInfo);
                await Resolve(services).SaveAsync(quote, create, ct).ConfigureAwait(false);

                return null;
            }
            case "DeleteAsync":
            {
                var reference = RelayArgs.Read(args, "reference", StringInfo);
                await Resolve(services).DeleteAsync(reference, ct).ConfigureAwait(false);

                return null;
            }
            case "NextReferenceAsync":
            {
                var reference = await Resolve(services).NextReferenceAsync(ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(reference, StringInfo);
            }
            default:
                throw new InvalidOperationException($"IQuoteStore has no relayed method {method}.");
        }
    }

    public IAsyncEnumerable<JsonElement> StreamAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct) =>
        throw new InvalidOperationException($"IQuoteStore has no relayed stream {method}.");

    public RelayFault? Describe(Exception exception) => null;

    private static IQuoteStore Resolve(IServiceProvider services) =>
        (IQuoteStore)(services.GetService(typeof(IQuoteStore))
                      ?? throw new InvalidOperationException("IQuoteStore is not composed on this server."));
}

/// <summary><see cref="IQuoteContainerStore"/> over the relay (generated).</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class QuoteContainerStoreRelayClient : IQuoteContainerStore
{
    private const string Module = "drayage";
    private const string Port = "IQuoteContainerStore";

    private static readonly JsonTypeInfo<IReadOnlyList<QuoteContainer>> ContainerListInfo =
        RelayJsonTypes.Require<IReadOnlyList<QuoteContainer>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<QuoteContainer> ContainerInfo =
        RelayJsonTypes.Require<QuoteContainer>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<string> StringInfo =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private readonly RelayClient relay;

    public QuoteContainerStoreRelayClient(RelayClient relay)
    {
        this.relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<IReadOnlyList<QuoteContainer>> IQuoteContainerStore.ListAsync(CancellationToken ct) =>
        relay.InvokeAsync(Module, Port, "ListAsync", RelayArgs.None, ContainerListInfo, Declared, ct);

    Task IQuoteContainerStore.SaveAsync(QuoteContainer container, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "SaveAsync", new RelayArgs().Add("container", container, ContainerInfo).Build(),
            Declared, ct);

    Task IQuoteContainerStore.DeleteForQuoteAsync(string reference, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "DeleteForQuoteAsync", new RelayArgs().Add("reference", reference, StringInfo).Build(),
            Declared, ct);

    private static Exception? Declared(RelayFault fault) => null;
}

/// <summary><see cref="IQuoteContainerStore"/> on the host (generated).</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class QuoteContainerStoreRelayDispatcher : IRelayDispatcher
{
    private static readonly JsonTypeInfo<IReadOnlyList<QuoteContainer>> ContainerListInfo =
        RelayJsonTypes.Require<IReadOnlyList<QuoteContainer>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<QuoteContainer> ContainerInfo =
        RelayJsonTypes.Require<QuoteContainer>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<string> StringInfo =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly string[] MethodNames = ["ListAsync", "SaveAsync", "DeleteForQuoteAsync"];

    public string Module => "drayage";

    public string Port => "IQuoteContainerStore";

    public IReadOnlyCollection<string> Methods => MethodNames;

    public bool IsStream(string method) => false;

    public async Task<JsonElement?> InvokeAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "ListAsync":
            {
                var containers = await Resolve(services).ListAsync(ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(containers, ContainerListInfo);
            }
            case "SaveAsync":
            {
                var container = RelayArgs.Read(args, "container", ContainerInfo);
                await Resolve(services).SaveAsync(container, ct).ConfigureAwait(false);

                return null;
            }
            case "DeleteForQuoteAsync":
            {
                var reference = RelayArgs.Read(args, "reference", StringInfo);
                await Resolve(services).DeleteForQuoteAsync(reference, ct).ConfigureAwait(false);

                return null;
            }
            default:
                throw new InvalidOperationException($"IQuoteContainerStore has no relayed method {method}.");
        }
    }

    public IAsyncEnumerable<JsonElement> StreamAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct) =>
        throw new InvalidOperationException($"IQuoteContainerStore has no relayed stream {method}.");

    public RelayFault? Describe(Exception exception) => null;

    private static IQuoteContainerStore Resolve(IServiceProvider services) =>
        (IQuoteContainerStore)(services.GetService(typeof(IQuoteContainerStore))
                               ?? throw new InvalidOperationException(
                                   "IQuoteContainerStore is not composed on this server."));
}

/// <summary><see cref="IRateStore"/> over the relay (generated).</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class RateStoreRelayClient : IRateStore
{
    private const string Module = "drayage";
    private const string Port = "IRateStore";

    private static readonly JsonTypeInfo<IReadOnlyList<Rate>> RateListInfo =
        RelayJsonTypes.Require<IReadOnlyList<Rate>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<string> StringInfo =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<Rate> RateInfo =
        RelayJsonTypes.Require<Rate>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<bool> BoolInfo =
        RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);

    private readonly RelayClient relay;

    public RateStoreRelayClient(RelayClient relay)
    {
        this.relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<IReadOnlyList<Rate>> IRateStore.ListAsync(CancellationToken ct) =>
        relay.InvokeAsync(Module, Port, "ListAsync", RelayArgs.None, RateListInfo, Declared, ct);

    Task<Rate> IRateStore.GetAsync(string id, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "GetAsync", new RelayArgs().Add("id", id, StringInfo).Build(), RateInfo, Declared, ct);

    Task IRateStore.SaveAsync(Rate rate, bool create, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "SaveAsync",
            new RelayArgs().Add("rate", rate, RateInfo).Add("create", create, BoolInfo).Build(),
            Declared, ct);

    Task IRateStore.DeleteAsync(string id, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "DeleteAsync", new RelayArgs().Add("id", id, StringInfo).Build(), Declared, ct);

    private static Exception? Declared(RelayFault fault) => null;
}

/// <summary><see cref="IRateStore"/> on the host (generated).</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class RateStoreRelayDispatcher : IRelayDispatcher
{
    private static readonly JsonTypeInfo<IReadOnlyList<Rate>> RateListInfo =
        RelayJsonTypes.Require<IReadOnlyList<Rate>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<string> StringInfo =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<Rate> RateInfo =
        RelayJsonTypes.Require<Rate>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<bool> BoolInfo =
        RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);

    private static readonly string[] MethodNames = ["ListAsync", "GetAsync", "SaveAsync", "DeleteAsync"];

    public string Module => "drayage";

    public string Port => "IRateStore";

    public IReadOnlyCollection<string> Methods => MethodNames;

    public bool IsStream(string method) => false;

    public async Task<JsonElement?> InvokeAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "ListAsync":
            {
                var rates = await Resolve(services).ListAsync(ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(rates, RateListInfo);
            }
            case "GetAsync":
            {
                var id = RelayArgs.Read(args, "id", StringInfo);
                var rate = await Resolve(services).GetAsync(id, ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(rate, RateInfo);
            }
            case "SaveAsync":
            {
                var rate = RelayArgs.Read(args, "rate", RateInfo);
                var create = RelayArgs.Read(args, "create", BoolInfo);
                await Resolve(services).SaveAsync(rate, create, ct).ConfigureAwait(false);

                return null;
            }
            case "DeleteAsync":
            {
                var id = RelayArgs.Read(args, "id", StringInfo);
                await Resolve(services).DeleteAsync(id, ct).ConfigureAwait(false);

                return null;
            }
            default:
                throw new InvalidOperationException($"IRateStore has no relayed method {method}.");
        }
    }

    public IAsyncEnumerable<JsonElement> StreamAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct) =>
        throw new InvalidOperationException($"IRateStore has no relayed stream {method}.");

    public RelayFault? Describe(Exception exception) => null;

    private static IRateStore Resolve(IServiceProvider services) =>
        (IRateStore)(services.GetService(typeof(IRateStore))
                     ?? throw new InvalidOperationException("IRateStore is not composed on this server."));
}

/// <summary><see cref="ITariffStore"/> over the relay (generated).</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class TariffStoreRelayClient : ITariffStore
{
    private const string Module = "drayage";
    private const string Port = "ITariffStore";

    private static readonly JsonTypeInfo<IReadOnlyList<Tariff>> TariffListInfo =
        RelayJsonTypes.Require<IReadOnlyList<Tariff>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<int> IntInfo =
        RelayJsonTypes.Require<int>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<string> StringInfo =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<Tariff> TariffInfo =
        RelayJsonTypes.Require<Tariff>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<bool> BoolInfo =
        RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);

    private readonly RelayClient relay;

    public TariffStoreRelayClient(RelayClient relay)
    {
        this.relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    Task<IReadOnlyList<Tariff>> ITariffStore.ListAsync(CancellationToken ct) =>
        relay.InvokeAsync(Module, Port, "ListAsync", RelayArgs.None, TariffListInfo, Declared, ct);

    Task<int> ITariffStore.AddMissingAsync(IReadOnlyList<Tariff> tariffs, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "AddMissingAsync", new RelayArgs().Add("tariffs", tariffs, TariffListInfo).Build(),
            IntInfo, Declared, ct);

    Task<Tariff> ITariffStore.GetAsync(string id, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "GetAsync", new RelayArgs().Add("id", id, StringInfo).Build(), TariffInfo, Declared, ct);

    Task ITariffStore.SaveAsync(Tariff tariff, bool create, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "SaveAsync",
            new RelayArgs().Add("tariff", tariff, TariffInfo).Add("create", create, BoolInfo).Build(),
            Declared, ct);

    Task ITariffStore.DeleteAsync(string id, CancellationToken ct) =>
        relay.InvokeAsync(
            Module, Port, "DeleteAsync", new RelayArgs().Add("id", id, StringInfo).Build(), Declared, ct);

    Task<string> ITariffStore.NextReferenceAsync(CancellationToken ct) =>
        relay.InvokeAsync(Module, Port, "NextReferenceAsync", RelayArgs.None, StringInfo, Declared, ct);

    private static Exception? Declared(RelayFault fault) => null;
}

/// <summary><see cref="ITariffStore"/> on the host (generated).</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class TariffStoreRelayDispatcher : IRelayDispatcher
{
    private static readonly JsonTypeInfo<IReadOnlyList<Tariff>> TariffListInfo =
        RelayJsonTypes.Require<IReadOnlyList<Tariff>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<int> IntInfo =
        RelayJsonTypes.Require<int>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<string> StringInfo =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<Tariff> TariffInfo =
        RelayJsonTypes.Require<Tariff>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<bool> BoolInfo =
        RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);

    private static readonly string[] MethodNames =
        ["ListAsync", "AddMissingAsync", "GetAsync", "SaveAsync", "DeleteAsync", "NextReferenceAsync"];

    public string Module => "drayage";

    public string Port => "ITariffStore";

    public IReadOnlyCollection<string> Methods => MethodNames;

    public bool IsStream(string method) => false;

    public async Task<JsonElement?> InvokeAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "ListAsync":
            {
                var tariffs = await Resolve(services).ListAsync(ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(tariffs, TariffListInfo);
            }
            case "AddMissingAsync":
            {
                var tariffs = RelayArgs.Read(args, "tariffs", TariffListInfo);
                var added = await Resolve(services).AddMissingAsync(tariffs, ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(added, IntInfo);
            }
            case "GetAsync":
            {
                var id = RelayArgs.Read(args, "id", StringInfo);
                var tariff = await Resolve(services).GetAsync(id, ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(tariff, TariffInfo);
            }
            case "SaveAsync":
            {
                var tariff = RelayArgs.Read(args, "tariff", TariffInfo);
                var create = RelayArgs.Read(args, "create", BoolInfo);
                await Resolve(services).SaveAsync(tariff, create, ct).ConfigureAwait(false);

                return null;
            }
            case "DeleteAsync":
            {
                var id = RelayArgs.Read(args, "id", StringInfo);
                await Resolve(services).DeleteAsync(id, ct).ConfigureAwait(false);

                return null;
            }
            case "NextReferenceAsync":
            {
                var reference = await Resolve(services).NextReferenceAsync(ct).ConfigureAwait(false);

                return JsonSerializer.SerializeToElement(reference, StringInfo);
            }
            default:
                throw new InvalidOperationException($"ITariffStore has no relayed method {method}.");
        }
    }

    public IAsyncEnumerable<JsonElement> StreamAsync(
        IServiceProvider services, string method, JsonElement args, CancellationToken ct) =>
        throw new InvalidOperationException($"ITariffStore has no relayed stream {method}.");

    public RelayFault? Describe(Exception exception) => null;

    private static ITariffStore Resolve(IServiceProvider services) =>
        (ITariffStore)(services.GetService(typeof(ITariffStore))
                       ?? throw new InvalidOperationException("ITariffStore is not composed on this server."));
}
