namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// One immutable line of a message's delivery history. <paramref name="Outcome"/> is the
/// attempt's own result.
/// </summary>
public sealed record Attempt(
    string MessageId,
    int Number,
    DateTimeOffset At,
    MessageState Outcome,
    string? Response,
    TimeSpan Latency);
