namespace Ixrito.Application.Relay;

/// <summary>
/// Carries calls between the node a call enters and the node a module lives on.
/// </summary>
public interface IRelayTransport
{
    /// <summary>One call, one reply.</summary>
    Task<RelayReply> SendAsync(RelayCall call, CancellationToken ct);

    /// <summary>
    /// One call, many replies, until the sequence ends.
    /// </summary>
    IAsyncEnumerable<RelayReply> StreamAsync(RelayCall call, CancellationToken ct);
}
