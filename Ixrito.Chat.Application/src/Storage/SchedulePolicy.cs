namespace Ixrito.Chat.Storage;

/// <summary>
/// When — and whether — a checked-in schedule should run <i>now</i>. Pure, so ADR-0013 is tested
/// without a clock and without a store: <see cref="DateTime.UtcNow"/> and the last window are the
/// caller's inputs.
/// </summary>
/// <remarks>
/// <para>
/// <b>Window, not timestamp.</b> The tick is coarse and the runs are slow, and a schedule that asks
/// to "commit" also waits on permission.
/// Keying the last run off an instant ("45 seconds after Monday at nine") turns every delayed tick
/// into a fresh run. Keying it off the window means Monday at nine fires once, on whichever tick
/// first sees it due; a run that lost its own window to its own slowness is marked
/// <see cref="ScheduleSkip.MissedWindow"/>, never started a second time.
/// </para>
/// <para>
/// <b>One resting case.</b> A schedule or a runner with no human behind it has nobody to answer a
/// permission prompt, so <see cref="SchedulePolicy.Refusal"/> rejects <see cref="ChatInteractionMode.Manual"/>.
/// </para>
/// </remarks>
public static class SchedulePolicy
{
    /// <summary>
    /// How far past its window a due check is still allowed to run. Past this, the window is skipped.
    /// The tick is a minute; five gives the host room for one slow minute without a window dying.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(5);

    /// <summary>The sentence a refused schedule principal is given, or null when it can run unattended.</summary>
    public static string? Refusal(ChatScheduleData schedule)
    {
        // Checks run in order and the first failure wins, so an Approve schedule with an empty
        // prompt is told about the mode only.
        return schedule.Mode == ChatInteractionMode.Manual
            ? "A schedule cannot ask for approval on every call — nobody is watching when it runs. Choose Auto or Plan."
            : string.IsNullOrWhiteSpace(schedule.Prompt)
                ? "A schedule needs a prompt: there is nobody to type one when it fires."
                : schedule.Cadence == ScheduleCadence.Interval && schedule.IntervalMinutes < 1
                    ? "An interval of less than a minute would make every check due at once."
                    : null;
    }

    /// <summary>
    /// Whether the schedule should run now, be skipped for a window, or is not due at all.
    /// </summary>
    public static ScheduleDecision Decide(ChatScheduleData schedule, DateTime nowUtc,
        DateTime? lastWindowUtc, bool isRunning)
    {
        // Disabled schedules are never reported as skipped, so they leave no missed-window record.
        if (!schedule.Enabled)
        {
            return ScheduleDecision.NotDue;
        }

        (DateTime windowStart, DateTime windowUtc)? window = Due(schedule, nowUtc, lastWindowUtc);
        if (window is null)
        {
            return ScheduleDecision.NotDue;
        }

        // A run still in progress takes the window as skipped, so the window is consumed and not
        // retried on the next tick.
        if (isRunning)
        {
            return ScheduleDecision.Skipped(ScheduleSkip.StillRunning, window.Value.windowUtc);
        }

        // Grace is measured from the window's start, so with a 5-minute grace a 09:00 window still
        // runs at 09:05 and is skipped at 09:06.
        return nowUtc - window.Value.windowStart <= Grace
            ? ScheduleDecision.Run(window.Value.windowUtc)
            : ScheduleDecision.Skipped(ScheduleSkip.MissedWindow, window.Value.windowUtc);
    }

    /// <summary>
    /// The window that is due right now, named by its start and by when its run should be recorded.
    /// Only the most recent one is returned: a schedule idle for a week owes one run, not seven.
    /// </summary>
    private static (DateTime Start, DateTime WindowUtc)? Due(ChatScheduleData schedule, DateTime nowUtc,
        DateTime? lastWindowUtc)
    {
        (DateTime Start, DateTime WindowUtc)? window = schedule.Cadence switch
        {
            ScheduleCadence.OnDemand => null,
            ScheduleCadence.Interval => IntervalWindows(schedule, nowUtc, lastWindowUtc),
            ScheduleCadence.Weekly => WeeklyWindows(schedule, nowUtc),
            _ => DailyWindows(schedule, nowUtc),
        };
        // A window later than now, or not newer than the last recorded window, is not due; this is
        // what makes each window fire at most once.
        return window is { WindowUtc: var at } && at <= nowUtc && (lastWindowUtc is not { } last || at > last)
            ? window
            : null;
    }

    private static (DateTime Start, DateTime WindowUtc)? IntervalWindows(ChatScheduleData schedule,
        DateTime nowUtc, DateTime? lastWindowUtc)
    {
        // Anchored on the last window, or on creation for a schedule that has never run: it comes
        // round once per interval, whichever tick first sees it due.
        var interval = TimeSpan.FromMinutes(Math.Max(1, schedule.IntervalMinutes));
        // With no last window the creation time anchors the series, so a new 60-minute schedule
        // first comes due an hour after it is created.
        DateTime anchor = lastWindowUtc ?? schedule.CreatedUtc;
        TimeSpan elapsed = nowUtc - anchor;
        // The interval is never less than one minute, so the tick division below cannot divide by
        // zero.
        if (elapsed < interval)
        {
            return null;
        }

        // Rounds down to the latest whole interval: anchor 09:00, interval 60 and now 12:30 give
        // 12:00, so three missed intervals owe one run.
        DateTime at = anchor + TimeSpan.FromTicks(interval.Ticks * (elapsed.Ticks / interval.Ticks));
        // The start and the recorded window are both the latest one.
        return (at, at);
    }

    private static (DateTime Start, DateTime WindowUtc) WeeklyWindows(ChatScheduleData schedule, DateTime nowUtc)
    {
        // Weekly and daily times are in the host's local time zone and converted back to UTC for
        // the comparison.
        DateTime localNow = nowUtc.ToLocalTime();
        DateTime at = localNow.Date + schedule.TimeOfDay.ToTimeSpan();
        // Days back to the chosen weekday: on a Wednesday (3) with Monday (1) chosen, (3 − 1 + 7)
        // % 7 = 2. The +7 keeps the result non-negative.
        int offset = ((int)localNow.DayOfWeek - (int)schedule.DayOfWeek + 7) % 7;
        DateTime start = at.AddDays(-offset);
        // On the chosen day itself before the chosen time, the offset is 0 and the start lies
        // ahead, so last week's occurrence is used.
        if (start > localNow)
        {
            start = start.AddDays(-7);
        }

        var utc = start.ToUniversalTime();
        return (utc, utc);
    }

    private static (DateTime Start, DateTime WindowUtc) DailyWindows(ChatScheduleData schedule, DateTime nowUtc)
    {
        DateTime localNow = nowUtc.ToLocalTime();
        DateTime at = localNow.Date + schedule.TimeOfDay.ToTimeSpan();
        // Before today's time the window is yesterday's; the caller's last-window check keeps it
        // from firing again.
        var start = (at <= localNow ? at : at.AddDays(-1)).ToUniversalTime();
        return (start, start);
    }
}
