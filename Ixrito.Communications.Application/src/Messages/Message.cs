namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// One message the application has accepted for sending — its recipient, the
/// route it takes, and where it stands.
/// </summary>
public sealed record Message(
    string Id,
    string Module,
    Recipient To,
    string Subject,
    string Body,
    string ChannelId,
    MessageState State,
    DateTimeOffset AcceptedAt,
    SendPolicy Policy)
{
    /// <summary>The sub-account label on the envelope sender; null is the
    /// shared inbox.</summary>
    public string? ReturnPathTag { get; init; }

    /// <summary>When the send reached its outcome; null while it is still
    /// queued.</summary>
    public DateTimeOffset? ResolvedAt { get; init; }

    /// <summary>How many sends have been tried.</summary>
    public int Attempts { get; init; }

    /// <summary>The transport's response to the latest attempt; null when
    /// there was none.</summary>
    public string? LastResponse { get; init; }

    /// <summary>The retry backoff base for this message.</summary>
    public int RetryBase { get; init; }

    /// <summary>Each resend time, oldest first — empty for a message never
    /// resent.</summary>
    public IReadOnlyList<Resend> Resends { get; init; } = [];

    /// <summary>Why this message cannot be resent — "Queued messages send on
    /// the next pass", "A delivered message is not resent"; null when it can
    /// be.</summary>
    public string? ResendRefusal => State switch
    {
        MessageState.Failed => null,
        MessageState.Queued => "Queued messages send on the next pass",
        MessageState.Delivered => "A delivered message is not resent; send a new one",
        _ => "The address is suppressed",
    };

    /// <summary>Time from accept to the send's outcome, or null while it is
    /// still queued.</summary>
    public TimeSpan? Latency => ResolvedAt - AcceptedAt;
}
