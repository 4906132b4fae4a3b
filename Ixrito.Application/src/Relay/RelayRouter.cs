namespace Ixrito.Application.Relay;

using System.Runtime.CompilerServices;

/// <summary>
/// Sorts incoming relay calls to the dispatcher that owns them. One seam for both hosts: the
/// Claude process's stdin/stdout pipe and a test's in-process transport both end here, so
/// the protocol is exercised once against one code path — only the carriage differs.
/// </summary>
public sealed class RelayRouter
{
    /// <summary>
    /// Keyed by module and port only; the method is checked separately in Find, so one dispatcher
    /// answers every method it lists for its port.
    /// </summary>
    private readonly Dictionary<(string Module, string Port), IRelayDispatcher> _dispatchers = new();
    private readonly Action<RelayCall, Exception>? _failed;

    /// <summary>
    /// Throws on the first duplicate (module, port) pair, so a router never starts with an
    /// ambiguous route.
    /// </summary>
    public RelayRouter(IEnumerable<IRelayDispatcher> dispatchers, Action<RelayCall, Exception>? failed = null)
    {
        _failed = failed;

        foreach (var dispatcher in dispatchers)
            if (!_dispatchers.TryAdd((dispatcher.Module, dispatcher.Port), dispatcher))
                throw new InvalidOperationException(
                    $"Two dispatchers claim {dispatcher.Module}/{dispatcher.Port}; a port is relayed once.");
    }

    /// <summary>Every (module, port, method) this server will answer for, for the startup log.</summary>
    public IEnumerable<(string Module, string Port, string Method)> Routes =>
        _dispatchers.Values.SelectMany(d => d.Methods.Select(m => (d.Module, d.Port, m)));

    /// <summary>
    /// One unary call, never throwing — the failure comes back as a <see cref="RelayFault"/> in
    /// the reply, because the connection outlives any one call.
    /// </summary>
    public async Task<RelayReply> HandleAsync(RelayCall call, IServiceProvider services, CancellationToken ct)
    {
        var dispatcher = Find(call);
        if (dispatcher is null) return RelayReply.Failed(Unknown(call));
        if (dispatcher.IsStream(call.Method))
            return RelayReply.Failed(new RelayFault("bad_request", $"{call.Port}.{call.Method} is a stream; call it as one."));

        // Cancellation is left to propagate so the caller sees the call abandoned rather than a
        // fault reply.
        try
        {
            return RelayReply.Of(await dispatcher.InvokeAsync(services, call.Method, call.Args, ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return RelayReply.Failed(Fault(dispatcher, call, e));
        }
    }

    /// <summary>
    /// One server-streaming call. Each yielded reply may itself be a fault (the stream broke
    /// part-way); the caller ends the stream there, so nothing is yielded after one.
    /// </summary>
    public async IAsyncEnumerable<RelayReply> StreamAsync(RelayCall call, IServiceProvider services, [EnumeratorCancellation] CancellationToken ct)
    {
        var dispatcher = Find(call);
        if (dispatcher is null)
        {
            yield return RelayReply.Failed(Unknown(call));
            yield break;
        }
        if (!dispatcher.IsStream(call.Method))
        {
            yield return RelayReply.Failed(new RelayFault("bad_request", $"{call.Port}.{call.Method} is not a stream."));
            yield break;
        }

        await using var enumerator = dispatcher.StreamAsync(services, call.Method, call.Args, ct).GetAsyncEnumerator(ct);

        // MoveNextAsync is wrapped alone because a yield cannot sit inside a try with a catch; the
        // step is computed first, then yielded outside.
        while (true)
        {
            RelayReply? step;
            try
            {
                step = await enumerator.MoveNextAsync().ConfigureAwait(false)
                    ? RelayReply.Of(enumerator.Current)
                    : null;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                step = RelayReply.Failed(Fault(dispatcher, call, e));
            }

            // A null step means the dispatcher's stream ended normally, so nothing more is sent.
            if (step is null) yield break;
            yield return step;

            // The fault has already been yielded so the caller learns why the stream stopped;
            // continuing would call MoveNextAsync on an enumerator that threw.
            if (step.Fault is not null) yield break;
        }
    }

    /// <summary>
    /// A known port with an unlisted method is treated as unknown, the same as a missing port.
    /// </summary>
    private IRelayDispatcher? Find(RelayCall call) =>
        _dispatchers.TryGetValue((call.Module, call.Port), out var dispatcher) &&
        dispatcher.Methods.Contains(call.Method)
            ? dispatcher
            : null;

    private static RelayFault Unknown(RelayCall call) =>
        new("unknown_method", $"No relayed method {call.Module}/{call.Port}.{call.Method} on this server.");

    private RelayFault Fault(IRelayDispatcher dispatcher, RelayCall call, Exception e)
    {
        // Argument errors carry their own message to the caller, since they describe the request
        // rather than server state.
        if (e is RelayArgumentException) return new RelayFault("bad_request", e.Message);

        var described = dispatcher.Describe(e);
        if (described is not null) return described;

        // Only faults the dispatcher cannot describe reach the failure hook, and the reply keeps
        // the exception's message out of the wire.
        _failed?.Invoke(call, e);
        return new RelayFault("failed", $"{call.Port}.{call.Method} failed on the server.");
    }
}
