namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// When and by whom one message is resent on demand.
/// </summary>
public sealed record Resend(DateTimeOffset At, string By);
