using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.CodeDom.Compiler;
using Ixrito.Application.Relay;
namespace Ixrito.Drayage.Application;

/// <summary>
/// The relay client implementation of <see cref="IQuoteStore" />.
/// </summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class QuoteStoreRelayClient : IQuoteStore
{
    private const string __Module = "drayage";
    private const string __Port = "IQuoteStore";
    private readonly RelayClient __relay;

    /// <summary>
    /// Initializes a new instance bound to <paramref name="relay" />.
    /// </summary>
    public QuoteStoreRelayClient(RelayClient relay)
    {
        __relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    private static readonly JsonTypeInfo<string> __T0 =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<Quote> __T1 =
        RelayJsonTypes.Require<Quote>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<IReadOnlyList<Quote>> __T2 =
        RelayJsonTypes.Require<IReadOnlyList<Quote>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<bool> __T3 =
        RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);

    /// <inheritdoc />
    Task<Quote> IQuoteStore.GetAsync(string reference, CancellationToken ct)
    {
        return __relay.InvokeAsync<Quote>(__Module, __Port, "GetAsync",
            new RelayArgs().Add<string>("reference", reference, __T0).Build(), __T1, __Declared, ct);
    }

    /// <inheritdoc />
    Task<IReadOnlyList<Quote>> IQuoteStore.ListAsync(CancellationToken ct)
    {
        return __relay.InvokeAsync<IReadOnlyList<Quote>>(__Module, __Port, "ListAsync",
            RelayArgs.None, __T2, __Declared, ct);
    }

    /// <inheritdoc />
    Task IQuoteStore.SaveAsync(Quote quote, bool create, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "SaveAsync",
            new RelayArgs().Add<Quote>("quote", quote, __T1).Add<bool>("create", create, __T3).Build(), __Declared, ct);
    }

    /// <inheritdoc />
    Task IQuoteStore.DeleteAsync(string reference, CancellationToken ct)
    {
        return __relay.InvokeAsync(__Module, __Port, "DeleteAsync",
            new RelayArgs().Add<string>("reference", reference, __T0).Build(), __Declared, ct);
    }

    /// <inheritdoc />
    Task<string> IQuoteStore.NextReferenceAsync(CancellationToken ct)
    {
        return __relay.InvokeAsync<string>(__Module, __Port, "NextReferenceAsync",
            RelayArgs.None, __T0, __Declared, ct);
    }

    private static Exception? __Declared(RelayFault fault)
    {
        string? type = fault.Type;
        return null;
    }
}
