namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// One inbound message. <paramref name="Module"/> is null for a <see cref="IsShared"/> reply;
/// otherwise the module the reply belongs to.
/// <paramref name="InReplyTo"/> is the <c>Message-ID</c> of the outgoing message being replied to,
/// when present.
/// </summary>
public sealed record Reply(
    string Id,
    string? Module,
    string? InReplyTo,
    string From,
    string Subject,
    string Body,
    DateTimeOffset At)
{
    /// <summary>
    /// True when <see cref="Module"/> is null: a reply that belongs to no single module.
    /// </summary>
    public bool IsShared => Module is null;
}
