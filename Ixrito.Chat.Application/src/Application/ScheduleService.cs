using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// Saves schedules behind <see cref="SchedulePolicy.Refusal"/>, runs the ones that are due as
/// <see cref="SchedulePolicy.Decide"/> says, records a skipped window as a run of its own, and
/// retries a skipped one on request.
/// </summary>
public sealed class ScheduleService
{
    /// <summary>The verb a skipped window's run record starts with.</summary>
    public const string SkippedVerb = "skipped";

    private readonly IChatStore _store;
    private readonly ISparkSync _sync;
    private readonly IRunLauncher _launcher;
    private readonly TimeProvider _clock;
    /// <summary>The windows this process has handed to the launcher, by schedule id.</summary>
    private readonly Dictionary<string, DateTime> _launched = new();

    public ScheduleService(IChatStore store, ISparkSync sync, IRunLauncher launcher, TimeProvider clock)
    {
        _store = store;
        _sync = sync;
        _launcher = launcher;
        _clock = clock;
    }

    /// <summary>
    /// Saves a new or edited schedule unless the policy refuses it. The local write is awaited; the
    /// remote mirror is then updated in the background.
    /// </summary>
    public async Task<ScheduleSaveResult> SaveAsync(ScheduleDraft draft, CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        var existing = draft.Id is null
            ? null
            : (await _store.ListSchedulesAsync(ct).ConfigureAwait(false)).FirstOrDefault(s => s.Id == draft.Id);
        var schedule = (existing ?? ChatScheduleData.Create(draft.Id ?? Guid.NewGuid().ToString("n"), draft.AgentId, draft.Prompt, now)) with
        {
            AgentId = draft.AgentId,
            Prompt = draft.Prompt,
            Cadence = draft.Cadence,
            Mode = draft.Mode,
            Name = draft.Name.Trim(),
            ProjectId = draft.ProjectId,
            RunnerId = draft.RunnerId,
            TimeOfDay = draft.TimeOfDay,
            IntervalMinutes = draft.IntervalMinutes,
            DayOfWeek = draft.DayOfWeek,
            UpdatedUtc = now,
        };

        if (SchedulePolicy.Refusal(schedule) is { } refusal)
            return new ScheduleSaveResult(null, refusal);

        await _store.SaveScheduleAsync(schedule, ct).ConfigureAwait(false);
        _ = MirrorAsync();
        return new ScheduleSaveResult(schedule, null);
    }

    /// <summary>Whether a run record stands for a scheduled window that was skipped, not run.</summary>
    public static bool IsSkip(AgentRunData run) =>
        run.Trigger == AgentRunTrigger.Schedule
        && run.ScheduleId is not null
        && run.Status == AgentRunStatus.Stopped
        && run.Verb.StartsWith(SkippedVerb, StringComparison.Ordinal);

    /// <summary>
    /// One pass of the scheduler: every enabled schedule that is due is started, or its window is
    /// recorded as skipped. Returns how many runs were started.
    /// </summary>
    public async Task<int> TickAsync(CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        var schedules = await _store.ListSchedulesAsync(ct).ConfigureAwait(false);
        var runs = await _store.ListRunsAsync(ct).ConfigureAwait(false);
        var started = 0;
        foreach (var schedule in schedules)
        {
            var own = runs.Where(r => r.ScheduleId == schedule.Id).ToList();
            // A window is recorded on the run it produced, as the run's start; the newest is the
            // last window this schedule has seen.
            DateTime? lastWindow = own.Count == 0 ? null : own.Max(r => r.StartedUtc);
            // A window handed to the launcher counts even before the launcher's run is listed.
            lock (_launched)
            {
                if (_launched.TryGetValue(schedule.Id, out var handed) && (lastWindow is null || handed > lastWindow))
                    lastWindow = handed;
            }
            var decision = SchedulePolicy.Decide(schedule, now, lastWindow, own.Any(r => r.IsRunning));
            if (decision.Window is not { } window)
                continue;

            if (decision.Skip is { } skip)
            {
                await RecordAsync(schedule, window, AgentRunStatus.Stopped, SkipVerb(skip), null, ct).ConfigureAwait(false);
                continue;
            }

            if (SchedulePolicy.Refusal(schedule) is { } refusal)
            {
                await RecordAsync(schedule, window, AgentRunStatus.Failed, "refused", refusal, ct).ConfigureAwait(false);
                continue;
            }

            if (await LaunchAsync(schedule, window, ct).ConfigureAwait(false))
                started++;
        }

        if (started > 0)
            _ = MirrorAsync();
        return started;
    }

    /// <summary>Starts a skipped window's schedule now.</summary>
    public async Task<RetryResult> RetryAsync(string runId, CancellationToken ct = default)
    {
        var run = (await _store.ListRunsAsync(ct).ConfigureAwait(false)).FirstOrDefault(r => r.Id == runId);
        if (run is null || !IsSkip(run))
            return new RetryResult(false, "Only a skipped scheduled run can be retried.");
        var schedule = (await _store.ListSchedulesAsync(ct).ConfigureAwait(false)).FirstOrDefault(s => s.Id == run.ScheduleId);
        if (schedule is null)
            return new RetryResult(false, "Its schedule no longer exists.");
        if (SchedulePolicy.Refusal(schedule) is { } refusal)
            return new RetryResult(false, refusal);
        var launched = await LaunchAsync(schedule, _clock.GetUtcNow().UtcDateTime, ct).ConfigureAwait(false);
        return launched
            ? new RetryResult(true, null)
            : new RetryResult(false, "The run could not be started.");
    }

    private async Task<bool> LaunchAsync(ChatScheduleData schedule, DateTime window, CancellationToken ct)
    {
        lock (_launched) _launched[schedule.Id] = window;
        try
        {
            await _launcher.StartAsync(schedule, ct).ConfigureAwait(false);
            // The launcher writes the run it started; a failure to start is recorded here so the
            // window is still accounted for.
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await RecordAsync(schedule, window, AgentRunStatus.Failed, "failed to start", ex.Message, ct).ConfigureAwait(false);
            return false;
        }
    }

    private Task RecordAsync(ChatScheduleData schedule, DateTime window, AgentRunStatus status, string verb, string? reason, CancellationToken ct)
    {
        var run = AgentRunData.Start(Guid.NewGuid().ToString("n"), schedule.AgentId, verb, window, AgentRunTrigger.Schedule) with
        {
            ScheduleId = schedule.Id,
            ProjectId = schedule.ProjectId,
            RunnerId = schedule.RunnerId,
        };
        return _store.SaveRunAsync(run.End(status, verb, _clock.GetUtcNow().UtcDateTime, reason), ct);
    }

    private static string SkipVerb(ScheduleSkip skip) => skip switch
    {
        ScheduleSkip.StillRunning => SkippedVerb + " · the previous run was still going",
        _ => SkippedVerb + " · the window was missed",
    };

    private async Task MirrorAsync()
    {
        try
        {
            await _sync.SyncAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The local copy is saved; the next sync carries it.
        }
    }
}
