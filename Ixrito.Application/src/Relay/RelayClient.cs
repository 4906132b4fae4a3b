using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Application.Relay;

/// A thin, typed client over an <see cref="IRelayTransport"/>: it names one call, carries its typed arguments, and decodes the
/// reply against the component's own <see cref="JsonTypeInfo{T}"/>. It takes no domain type of its own, so nothing in
/// <em>core</em> knows any port; the component supplies its types and its declared exceptions where it needs them, as the
/// <c>[Relayed]</c> packaging application does.
public sealed class RelayClient
{
    private readonly IRelayTransport _transport;

    /// <summary>
    /// The environment name is fixed per client and travels with every call, so one client speaks
    /// to one environment only; a null or blank name is refused here.
    /// </summary>
    public RelayClient(IRelayTransport transport, string environment)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentException.ThrowIfNullOrWhiteSpace(environment);
        _transport = transport;
        Environment = environment;
    }

    public string Environment { get; }

    public async Task InvokeAsync(string module, string port, string method, JsonElement args,
        Func<RelayFault, Exception> declared, CancellationToken ct)
    {
        ThrowIfFault(await _transport.SendAsync(new RelayCall(module, port, method, Environment, args), ct).ConfigureAwait(false), declared);
    }

    public async Task<T> InvokeAsync<T>(string module, string port, string method, JsonElement args, JsonTypeInfo<T> result,
        Func<RelayFault, Exception> declared, CancellationToken ct)
    {
        var reply = await _transport.SendAsync(new RelayCall(module, port, method, Environment, args), ct).ConfigureAwait(false);
        ThrowIfFault(reply, declared);
        // A reply with no value yields default, so a void-like or null result comes back as null
        // or zero rather than throwing.
        return reply.Value is { } value ? JsonSerializer.Deserialize(value, result) : default!;
    }

    /// Streams the items of one call, end to end: each item arrives as its own reply and is decoded against the item type's
    /// <see cref="JsonTypeInfo{T}"/>; cancelling the returned stream stops reading it early.
    public async IAsyncEnumerable<T> StreamAsync<T>(string module, string port, string method, JsonElement args, JsonTypeInfo<T> item,
        Func<RelayFault, Exception> declared, [EnumeratorCancellation] CancellationToken ct)
    {
        // The token goes both to the transport and to the enumeration, so cancelling stops the
        // transport's reading as well as this loop.
        await foreach (var reply in _transport.StreamAsync(new RelayCall(module, port, method, Environment, args),
            ct).WithCancellation(ct).ConfigureAwait(false))
        {
            // A fault ends the stream at that item; the items already yielded stay with the
            // caller.
            ThrowIfFault(reply, declared);
            yield return reply.Value is { } value ? JsonSerializer.Deserialize(value, item)! : default!;
        }
    }

    // A refusal the contract declares is raised as the typed exception the caller expects; everything else -- the callee's
    // own failure and the fabric's -- is a RelayException.
    private static void ThrowIfFault(RelayReply reply, Func<RelayFault, Exception> declared)
    {
        var fault = reply.Fault;
        if (fault is null) return;
        // Only a "refused" code consults the declared mapping, and a mapping that returns null
        // falls back to RelayException, so an unmapped refusal is never lost.
        throw (fault.Code == "refused" ? declared(fault) : null) ?? new RelayException(fault);
    }
}
