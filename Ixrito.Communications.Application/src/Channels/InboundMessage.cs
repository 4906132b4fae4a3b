namespace Ixrito.Communications.Application.Channels;

/// <summary>
/// One message delivered to a channel — a simple shape (the addresses and who
/// sent it, the title and the content).
/// </summary>
/// <param name="Uid">Identifier of the message within its channel.</param>
/// <param name="DeliveredTo">The address the message was delivered to.</param>
/// <param name="From">The sender.</param>
/// <param name="Subject">The message's title.</param>
/// <param name="Body">The message's content.</param>
/// <param name="At">When the message was delivered to the channel.</param>
public sealed record InboundMessage(
    string Uid,
    string DeliveredTo,
    string From,
    string Subject,
    string Body,
    DateTimeOffset At);
