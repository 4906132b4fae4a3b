using Ixrito.DataFactory.Application.Datasets;

namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>
/// The Triggers screen's operations over the trigger store: list, read, save, start and stop,
/// delete — and what a trigger watches, in words. A trigger is checked before it is saved
/// (<see cref="Refuse"/>), so a schedule the scheduler cannot read never reaches the store.
/// </summary>
public sealed class TriggerService(ITriggerStore store, IDatasetStore? datasets = null)
{
    /// <summary>Every trigger, with its next fire.</summary>
    public Task<IReadOnlyList<TriggerSummary>> ListAsync(CancellationToken ct = default) => store.ListAsync(ct);

    /// <summary>One trigger with its next fires and last fire, or null when there is none by that id.</summary>
    public async Task<TriggerDetail?> DetailAsync(string id, CancellationToken ct = default) =>
        await store.DetailAsync(id, ct).ConfigureAwait(false);

    /// <summary>Stores a trigger that <see cref="Refuse"/> accepts; throws with the reason otherwise.</summary>
    public async Task<TriggerSummary> SaveAsync(TriggerSummary trigger, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        if (Refuse(trigger) is { } refusal)
        {
            throw new InvalidOperationException(refusal);
        }

        return await store.SaveAsync(trigger, ct).ConfigureAwait(false);
    }

    /// <summary>Starts or stops a trigger.</summary>
    public Task SetEnabledAsync(string id, bool enabled, CancellationToken ct = default) =>
        store.SetEnabledAsync(id, enabled, ct);

    /// <summary>Deletes a trigger.</summary>
    public Task DeleteAsync(string id, CancellationToken ct = default) => store.DeleteAsync(id, ct);

    /// <summary>
    /// What sets the trigger off, when its next fires do not say it: the dataset a change feed
    /// watches, that a manual trigger waits for a person, or why a schedule cannot be read. Null
    /// for a readable schedule, whose next fires say it.
    /// </summary>
    public async Task<string?> WatchesAsync(TriggerSummary trigger, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        switch (trigger.Kind)
        {
            case TriggerKind.Manual:
                return "only when started by hand";

            case TriggerKind.ChangeFeed:
                IReadOnlyList<DatasetSummary> known = datasets is null
                    ? []
                    : await datasets.ListAsync(ct).ConfigureAwait(false);
                var watched = TriggerSchedule.WatchedDataset(trigger.Recurrence, known.Select(d => d.Id));
                if (watched is null)
                {
                    return $"nothing — \"{trigger.Recurrence}\" names no known dataset";
                }

                return known.FirstOrDefault(d => d.Id == watched)?.LastWrite is { } written
                    ? $"each write to {watched} (last {written:dd MMM HH:mm})"
                    : $"each write to {watched} (not written yet)";

            default:
                return TriggerSchedule.Problem(trigger.Recurrence) is { } problem ? "never — " + problem : null;
        }
    }

    /// <summary>Why this trigger will not save, or null when it will.</summary>
    public static string? Refuse(TriggerSummary trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        if (string.IsNullOrWhiteSpace(trigger.Id))
        {
            return "A name is required.";
        }

        return trigger.Kind switch
        {
            TriggerKind.Schedule or TriggerKind.Tumbling => TriggerSchedule.Problem(trigger.Recurrence),
            TriggerKind.ChangeFeed when string.IsNullOrWhiteSpace(trigger.Recurrence) =>
                "Name the dataset this trigger watches, like sales.orders.",
            _ => null,
        };
    }
}
