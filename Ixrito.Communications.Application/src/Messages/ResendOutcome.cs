namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// The result of a manual resend — the message as it now stands and why it
/// did not re-queue, when it did not.
/// </summary>
public sealed record ResendOutcome(Message Message, string? Refusal = null, string? PausedChannel = null)
{
    /// <summary>Whether the message went back on the queue.</summary>
    public bool Queued => Refusal is null;

    /// <summary>The line to show after a resend — the refusal, "queued behind
    /// a paused channel", or null for a plain re-queue.</summary>
    public string? Notice => Refusal ?? (PausedChannel is null ? null : "Queued — channel " + PausedChannel + " is paused; turn it on to send");
}
