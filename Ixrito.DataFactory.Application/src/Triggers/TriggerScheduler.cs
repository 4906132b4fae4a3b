using Ixrito.DataFactory.Application.Datasets;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Pipelines;

namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>Turns due triggers into runs: every enabled trigger whose latest
/// slot is unfired and not too late starts a run of each of its
/// pipelines.</summary>
/// <param name="triggers">The trigger store — and its fire claims.</param>
/// <param name="launcher">Starts the runs.</param>
/// <param name="clock">When the fires are due — a test's injected clock.</param>
/// <param name="options">The scheduler's options.</param>
/// <param name="datasets">The dataset store — the change-feed watermarks.
/// Omit it and change-feed triggers simply never fire.</param>
public sealed class TriggerScheduler(
    ITriggerStore triggers,
    RunLauncher launcher,
    TimeProvider clock,
    TriggerSchedulerOptions options,
    IDatasetStore? datasets = null)
{
    /// <summary>The note a change-feed trigger's first tick records when it
    /// adopts the dataset's current write as its watermark: the history the
    /// trigger predates is not replayed.</summary>
    public const string Adopted = "adopted the dataset's current write as the watermark; nothing replayed";

    /// <summary>The note a fire reports when evaluating its trigger fails — a
    /// faulted trigger records it instead of tearing the tick down, so the
    /// other triggers still fire.</summary>
    public const string Faulted = "the trigger could not be evaluated; the other triggers still fired";

    /// <summary>The note a tumbling trigger's first tick records when it
    /// adopts the latest CLOSED window — not the window the clock landed in,
    /// still open.</summary>
    public const string AdoptedWindow = "adopted the latest closed window as the watermark; nothing replayed";

    /// <summary>Evaluates every enabled trigger that has pipelines once.
    /// Returns the fires — an empty list is a normal tick.</summary>
    /// <param name="ct">Cancels the tick between triggers.</param>
    public async Task<IReadOnlyList<TriggerFire>> TickAsync(CancellationToken ct = default)
    {
        // Read once, so every trigger in this tick is judged against the same instant, and a slow
        // store read cannot move the slots of later triggers.
        DateTimeOffset now = clock.GetUtcNow();
        var fired = new List<TriggerFire>();
        // One store read per tick, however many change-feed triggers look at
        // it. Started only when one is here to evaluate; should it fail, every
        // change-feed trigger faults with it.
        Task<IReadOnlyList<DatasetSummary>>? seen = null;

        foreach (TriggerSummary trigger in await triggers.ListAsync(ct).ConfigureAwait(false))
        {
            if (!trigger.Enabled || trigger.Pipelines.Count is 0)
            {
                continue;
            }

            // One trigger's blow-up must not tear the whole tick down and
            // leave every later trigger unfired: the fault files as this
            // trigger's own outcome. Cancellation is a shutdown, not a
            // fault.
            try
            {
                // The lazy delegate starts the dataset listing only on the first change-feed
                // trigger; later ones await the same task. With no dataset store it yields null,
                // so change-feed triggers return nothing.
                if (await EvaluateAsync(trigger, now, () => seen ??= datasets?.ListAsync(ct), ct).ConfigureAwait(false)
                    is { } fire)
                {
                    fired.Add(fire);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A faulted fire starts no runs and carries its slot as "now"; it claimed nothing
                // unless the fault came after a claim.
                fired.Add(new TriggerFire(
                    trigger.Id,
                    now,
                    [],
                    [$"{Faulted}: {exception.GetType().Name}: {exception.Message}"]));
            }
        }

        return fired;
    }

    /// <summary>
    /// Returns null when the trigger is not due, its slot is already claimed, or it is too late;
    /// otherwise a fire, which may be an adoption that starts nothing.
    /// </summary>
    private async Task<TriggerFire?> EvaluateAsync(
        TriggerSummary trigger, DateTimeOffset now,
        Func<Task<IReadOnlyList<DatasetSummary>>?> datasetsOnce, CancellationToken ct)
    {
        // A tumbling trigger carries its window explicitly: the runs read
        // exactly it (not "since the last firing").
        RunWindow? window = null;

        DateTimeOffset slot;
        switch (trigger.Kind)
        {
            case TriggerKind.Schedule:
                // A schedule fires only its latest slot; slots skipped across a gap are not
                // replayed one by one.
                slot = TriggerSchedule.LatestSlotAtOrBefore(trigger.Recurrence, now);
                break;

            case TriggerKind.Tumbling:
                // The runs cover the latest closed window; the open one waits
                // for its close. A trigger's first tick adopts that window as
                // its watermark and starts nothing.
                if (TriggerSchedule.LatestClosedWindow(trigger.Recurrence, now) is not { } closed)
                {
                    return null;
                }

                if (trigger.LastFire is null)
                {
                    // A lost claim means another tick adopted first, so this tick reports nothing
                    // rather than a second adoption.
                    return await triggers.ClaimFireAsync(trigger.Id, closed.End, ct).ConfigureAwait(false)
                        ? new TriggerFire(trigger.Id, closed.End, [], [AdoptedWindow])
                        : null;
                }

                // The window end doubles as the slot, so each closed window can be claimed once
                // and the next window gets a fresh claim.
                window = closed;
                slot = closed.End;
                break;

            // A content event, not a clock slot: `slot` is the changing dataset's
            // last write — its own pulse, so successive changes re-fire while a
            // shared instant would claim only the first.
            case TriggerKind.ChangeFeed:
                if (datasetsOnce() is not { } listing)
                {
                    return null;
                }

                // A failed listing faults here, and every other change-feed trigger in this tick
                // rethrows the same failure from the shared task.
                IReadOnlyList<DatasetSummary> all = await listing.ConfigureAwait(false);

                // No watched dataset, or one that was never written — there is
                // nothing to change-feed against, so the trigger never fires.
                string? watched = TriggerSchedule.WatchedDataset(
                    trigger.Recurrence, all.Select(dataset => dataset.Id));
                // A dataset with no LastWrite cannot supply a slot, so a trigger on it waits until
                // the first write.
                if (watched is null
                    || all.FirstOrDefault(dataset => dataset.Id == watched) is not { LastWrite: { } written })
                {
                    return null;
                }

                // The trigger's first look does not replay the history it
                // predates: the dataset's current write is adopted as the
                // watermark and nothing starts.
                if (trigger.LastFire is null)
                {
                    return await triggers.ClaimFireAsync(trigger.Id, written, ct).ConfigureAwait(false)
                        ? new TriggerFire(trigger.Id, written, [], [Adopted])
                        : null;
                }

                // Claimed first, so a concurrent duplicate tick must conflict —
                // its window below would otherwise reprocess the change. The
                // slot is the dataset's last write, so the lateness cutoff does
                // not apply: a fire missed across an outage runs late by design.
                if (!await triggers.ClaimFireAsync(trigger.Id, written, ct).ConfigureAwait(false))
                {
                    // A refused claim means this write was already claimed, by an earlier tick or
                    // a concurrent one.
                    return null;
                }

                // The window is [last fire, this change], built past the claim.
                // The last fire exists — a first look adopted and returned above.
                RunWindow covered = new(trigger.LastFire.Value, written);

                (IReadOnlyList<StartedRun> fedRuns, IReadOnlyList<string> fedRefused) =
                    await StartAllAsync(trigger, covered, ct).ConfigureAwait(false);

                // Nothing started: release the claim, or the trigger would never look again.
                await ReleaseIfNothingStartedAsync(trigger, written, fedRuns, ct).ConfigureAwait(false);
                // Refusals travel with the fire even when the claim was released, so a failed
                // start is still reported.
                return new TriggerFire(trigger.Id, written, fedRuns, fedRefused, covered);

            default:
                // An unknown kind never fires, and never claims.
                return null;
        }

        // Every variant that reaches here carries its own slot: a tumbling
        // trigger's closed window, a schedule's latest slot.
        if (now - slot > options.Lateness)
        {
            return null;
        }

        // The claim comes before any run starts, so two overlapping ticks cannot both start runs
        // for one slot.
        if (!await triggers.ClaimFireAsync(trigger.Id, slot, ct).ConfigureAwait(false))
        {
            return null;
        }

        (IReadOnlyList<StartedRun> runs, IReadOnlyList<string> refused) =
            await StartAllAsync(trigger, window, ct).ConfigureAwait(false);
        await ReleaseIfNothingStartedAsync(trigger, slot, runs, ct).ConfigureAwait(false);
        return new TriggerFire(trigger.Id, slot, runs, refused, window);
    }

    // A pass that started nothing frees its claim, or the trigger would
    // never look again; the store is handed the watermark the claim stood on.
    private async Task ReleaseIfNothingStartedAsync(
        TriggerSummary trigger, DateTimeOffset slot, IReadOnlyList<StartedRun> runs, CancellationToken ct)
    {
        // One started run keeps the claim even if the other pipelines were refused, and those
        // refused pipelines are not retried for this slot.
        if (runs.Count is 0)
        {
            // The previous LastFire is handed back so the store can restore the watermark from
            // before this claim.
            await triggers.ReleaseFireAsync(trigger.Id, slot, trigger.LastFire, ct).ConfigureAwait(false);
        }
    }

    // Starts one run per pipeline, collecting the launcher's refusals
    // rather than failing the tick: one pipeline's shape problem must not
    // stop the others' runs, nor bury the other triggers' fires — and a
    // refusal names the pipeline it came from.
    private async Task<(IReadOnlyList<StartedRun>, IReadOnlyList<string>)> StartAllAsync(
        TriggerSummary trigger, RunWindow? window, CancellationToken ct)
    {
        var runs = new List<StartedRun>();
        var refused = new List<string>();

        foreach (string pipelineId in trigger.Pipelines)
        {
            try
            {
                runs.Add(await launcher.StartAsync(pipelineId, trigger.Id, window, ct).ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Only the message is kept; the exception type and stack are dropped from the
                // fire.
                refused.Add($"{pipelineId}: {exception.Message}");
            }
        }

        return (runs, refused);
    }
}
