namespace Ixrito.Communications.Application.Messages;

/// <summary>How and when the outbox actually sends — retries, deduplication, signing, quiet hours. <see cref="Default"/> keeps "send now".</summary>
public sealed record SendPolicy(int MaxAttempts, TimeSpan RetryAfter,
    bool DeduplicateWithinWindow, bool SignWithDkim, bool Sandbox, QuietHours? Quiet)
{
    /// <summary>
    /// Quiet is null, so the default postpones nothing.
    /// </summary>
    public static SendPolicy Default { get; } = new(3, TimeSpan.FromMinutes(5), true, true, false, null);

    /// <summary>
    /// Counts attempts already made. With the default of 3, Exhausted(2) is false and Exhausted(3)
    /// is true; a MaxAttempts of zero or less is exhausted from the start.
    /// </summary>
    public bool Exhausted(int attempts) => attempts >= MaxAttempts;
}

/// <summary>A daily window during which sending is postponed.</summary>
public sealed record QuietHours(TimeOnly From, TimeOnly To)
{
    /// <summary>Whether <paramref name="at"/> falls inside the window; handles wrap-past-midnight.</summary>
    public bool Contains(TimeOnly at) =>
        From <= To ? at >= From && at < To : at >= From || at < To;
}

/// <summary>The communication settings an administrator edits; <see cref="ToPolicy"/> turns them into a <see cref="SendPolicy"/>.</summary>
public sealed record CommunicationsSettings
{
    /// <summary>
    /// Seeded from SendPolicy.Default, so unedited settings give the same attempt count and retry
    /// delay.
    /// </summary>
    public int MaxAttempts { get; init; } = SendPolicy.Default.MaxAttempts;
    public TimeSpan RetryAfter { get; init; } = SendPolicy.Default.RetryAfter;
    public int RatePerMinute { get; init; } = 120;
    public bool Deduplicate { get; init; } = true;
    public bool SignWithDkim { get; init; } = true;
    public bool Sandbox { get; init; }
    public bool DailyDigest { get; init; }
    public bool HardFailOnFirstBounce { get; init; } = true;
    public QuietHours? Quiet { get; init; }

    public SendPolicy ToPolicy() => new(MaxAttempts, RetryAfter, Deduplicate, SignWithDkim, Sandbox, Quiet);
}
