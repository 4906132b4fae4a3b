using System.Threading;
using System.Threading.Tasks;
using Ixrito.Communications.Application.Messages;

namespace Ixrito.Communications.Application.Channels;

/// <summary>Sends a message over one outbound binding. The implementation owns the connection from open to quit.</summary>
public interface IMessageTransport
{
    /// <summary>Send over the binding and return what the transport learned from the attempt.</summary>
    Task<TransportResult> SendAsync(Message message, Outbound via, CancellationToken ct = default);

    /// <summary>Open and close a connection, so settings can be checked before the first real send.</summary>
    Task<ConnectionTranscript> TestAsync(Outbound via, CancellationToken ct = default);
}
