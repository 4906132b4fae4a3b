using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Communications.Application.Channels;

/// <summary>
/// Fetching replies off a mailbox. A separate interface from sending because the two protocols meet on the inbound
/// side (IMAP and POP3 both pull) whereas outbound is a single push over SMTP.
/// </summary>
public interface IMailboxPoller
{
    /// <summary>Fetch messages from the top of the mailbox, up to the binding's batch size, without removing them.</summary>
    Task<IReadOnlyList<InboundMessage>> FetchAsync(Inbound from, CancellationToken ct = default);

    /// <summary>Apply the binding's post-fetch action to one message, which is what stops it coming round again.</summary>
    Task SettleAsync(Inbound from, string uid, CancellationToken ct = default);

    /// <summary>Open and close a connection, so a binding can be checked before it is trusted with real mail.</summary>
    Task<ConnectionTranscript> TestAsync(Inbound from, CancellationToken ct = default);
}
