namespace Ixrito.Communications.Application.Messages;

/// <summary>Where a message currently sits. <see cref="Queued"/> is where every message starts.</summary>
public enum MessageState
{
    /// <summary>Accepted but not settled, which is where a message sits between retries.</summary>
    Queued,

    /// <summary>Sent and signed off by the server.</summary>
    Delivered,

    /// <summary>Refused downstream, or accepted and later put back.</summary>
    Bounced,

    /// <summary>Not sent. Terminal.</summary>
    Failed,
}
