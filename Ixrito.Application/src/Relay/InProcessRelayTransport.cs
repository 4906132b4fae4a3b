namespace Ixrito.Application.Relay;

using System.Runtime.CompilerServices;

/// <summary>
/// Carries the protocol through memory rather than a pipe, for tests of a relayed port: the
/// real client and the real dispatcher, no process and no file paths. Each call still crosses
/// a JSON round trip, so what a test sees is the wire contract — a value the wire cannot
/// carry shows up here exactly as it would in CLAUDE.md's smoke runs.
/// </summary>
public sealed class InProcessRelayTransport(
    RelayRouter router,
    Func<string, IServiceProvider> servicesFor) : IRelayTransport
{
    public async Task<RelayReply> SendAsync(RelayCall call, CancellationToken ct)
    {
        // The router receives the deserialized copy, so a value that does not survive JSON fails
        // here as it would over a pipe.
        var wire = RoundTrip(call);
        // The environment is read from the wire copy, so services are chosen by what actually
        // crossed the round trip.
        return RoundTrip(await router.HandleAsync(wire, servicesFor(wire.Environment), ct).ConfigureAwait(false));
    }

    public async IAsyncEnumerable<RelayReply> StreamAsync(RelayCall call, [EnumeratorCancellation] CancellationToken ct)
    {
        var wire = RoundTrip(call);
        // Each streamed reply is round-tripped separately, matching one message per step on the
        // wire.
        await foreach (var reply in router.StreamAsync(wire, servicesFor(wire.Environment), ct).ConfigureAwait(false))
            yield return RoundTrip(reply);
    }

    /// <summary>
    /// The null-forgiving operator assumes a serialized call never deserializes to null.
    /// </summary>
    private static RelayCall RoundTrip(RelayCall call) =>
        System.Text.Json.JsonSerializer.Deserialize<RelayCall>(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(call, RelayJson.Default.RelayCall),
            RelayJson.Default.RelayCall)!;

    private static RelayReply RoundTrip(RelayReply reply) =>
        System.Text.Json.JsonSerializer.Deserialize<RelayReply>(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(reply, RelayJson.Default.RelayReply),
            RelayJson.Default.RelayReply)!;
}
