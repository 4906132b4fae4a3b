using Ixrito.Communications.Application.Messages;

namespace Ixrito.Communications.Application.Channels;


/// <summary>The transport a host had until it registered one: the installed blade's SMTP provider, or the stock one, or this.</summary>
public sealed class NoTransport : IMessageTransport
{
    /// <summary>
    /// Kept as a constant so send and test report the same text, which points at the missing
    /// registration rather than at a server.
    /// </summary>
    public const string Reason = "No message transport registered: this host composed Communications without AddCommunicationsSmtp or an IMessageTransport of its own, so nothing can be sent.";

    public Task<TransportResult> SendAsync(Message message, Outbound via, CancellationToken ct = default) =>
        Task.FromResult(TransportResult.Failed(Reason));

    /// <summary>
    /// A failed transcript with no lines means no connection was attempted.
    /// </summary>
    public Task<ConnectionTranscript> TestAsync(Outbound via, CancellationToken ct = default) =>
        Task.FromResult(new ConnectionTranscript(false, [], Reason));
}
