using Ixrito.Communications.Application.Channels;

namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// The one place that turns a fetched <see cref="InboundMessage"/> into a recorded <see cref="Reply"/> —
/// route it (<c>ReturnPath.Route</c>), record it, and leave the mailbox ready for the next poll.
/// </summary>
public sealed class InboundService
{
    private readonly IMailboxPoller _poller;
    private readonly IReplyStore _replies;
    private readonly TimeProvider _clock;

    public InboundService(
        IMailboxPoller poller,
        IReplyStore replies,
        TimeProvider clock)
    {
        _poller = poller;
        _replies = replies;
        _clock = clock;
    }

    /// <summary>Poll <paramref name="mailbox"/> once, file every new entry, and return them.</summary>
    public async Task<IReadOnlyList<Reply>> PollAsync(
        Inbound mailbox,
        IReadOnlyList<RoutingRule> routing,
        CancellationToken ct = default)
    {
        IReadOnlyList<InboundMessage> fetched = await _poller.FetchAsync(mailbox, ct).ConfigureAwait(false);
        var filed = new List<Reply>();
        foreach (InboundMessage inbound in fetched)
        {
            // Id is the first 12 hex digits of a new GUID's "n" form, so it's shorter than a full
            // GUID. The default check on At matters: a message with no time gets the poll time
            // from the injected clock.
            var reply = new Reply(
                Id: Guid.NewGuid().ToString("n")[..12],
                Module: ReturnPath.Route(inbound.DeliveredTo, routing),
                InReplyTo: ReturnPath.MessageIdOf(inbound.DeliveredTo),
                From: inbound.From,
                Subject: inbound.Subject,
                Body: inbound.Body,
                At: inbound.At == default ? _clock.GetUtcNow() : inbound.At);
            await _replies.RecordAsync(reply, ct).ConfigureAwait(false);
            // Settle comes after RecordAsync, so a failed record leaves the message unsettled for
            // the next poll. A failure after recording but before settling can record it twice.
            await _poller.SettleAsync(mailbox, inbound.Uid, ct).ConfigureAwait(false);
            filed.Add(reply);
        }
        // An empty fetch gives an empty list.
        return filed;
    }
}
