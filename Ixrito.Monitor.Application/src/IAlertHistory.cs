namespace Ixrito.Monitor.Application;

/// <summary>
/// Remembers what the alert loop has already told the operator, so one broken thing is one alert rather than one
/// per tick.
///
/// <para>The contract that matters is <see cref="TryClaimAsync"/>. The naive shape - read the watermark, notify,
/// write it back - announces a fault twice when two loops overlap. The claim is an atomic compare-and-set, so only
/// one of them wins it and the other leaves quietly.</para>
/// </summary>
public interface IAlertHistory
{
    /// <summary>When this fault was last alerted, or <see langword="null"/> if it never has been.</summary>
    Task<DateTimeOffset?> LastAlertedAsync(string fingerprint, CancellationToken ct = default);

    /// <summary>
    /// Takes the right to alert on this fault, once. Wins the claim only if the watermark is still
    /// <paramref name="lastAlertedAt"/>, and what it wins is exclusive until <paramref name="claimedUntil"/>,
    /// so a second process sees the fault as announced and stands down.
    /// </summary>
    Task<bool> TryClaimAsync(string fingerprint, DateTimeOffset? lastAlertedAt, DateTimeOffset now, DateTimeOffset claimedUntil, CancellationToken ct = default);

    /// <summary>Records that the fault was alerted at <paramref name="at"/>.</summary>
    Task RecordAlertedAsync(string fingerprint, DateTimeOffset at, CancellationToken ct = default);

    /// <summary>
    /// Gives back a claim whose alert turned out not to have gone out, so the next tick tries again.
    /// Without this, a dispatch that fails once strands its fault alerted-but-never-delivered. A claim that is
    /// not ours is not released: the other process's claim stands, which is the whole reason claims are
    /// compare-and-set.
    /// </summary>
    Task ReleaseClaimAsync(string fingerprint, DateTimeOffset claimedUntil, CancellationToken ct = default);
}
