namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// One entry in the suppression list: an address that won't receive anything.
/// <paramref name="SourceMessageId"/> points back at the message the entry came from.
/// </summary>
public sealed record Suppression(string Address, string Reason, DateTimeOffset At, string SourceMessageId);
