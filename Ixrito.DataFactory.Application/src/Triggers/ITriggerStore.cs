namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>
/// Where triggers are kept — and how a fire is claimed. <see cref="ClaimFireAsync"/> is the ONE piece of the
/// control plane that is NOT a plain document write: the due scan and the run that a firing starts must see the
/// same answer about which slot a trigger last fired, or one trigger contributes two runs.
/// </summary>
public interface ITriggerStore
{
    /// <summary>
    /// Every member except the fire claim pair is a plain document read or write.
    /// </summary>
    Task<IReadOnlyList<TriggerSummary>> ListAsync(CancellationToken ct = default);
    Task<TriggerDetail> DetailAsync(string id, CancellationToken ct = default);
    Task<TriggerSummary> SaveAsync(TriggerSummary trigger, CancellationToken ct = default);
    /// <summary>
    /// Toggles a trigger on or off; Delete removes it outright.
    /// </summary>
    Task SetEnabledAsync(string id, bool enabled, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Claim the slot <paramref name="slot"/>. Atomic, and the only place a double-fire is stopped.
    /// </summary>
    Task<bool> ClaimFireAsync(string id, DateTimeOffset slot, CancellationToken ct = default);

    /// <summary>Undo a claim whose run never started.</summary>
    Task ReleaseFireAsync(string id, DateTimeOffset slot, DateTimeOffset? previous, CancellationToken ct = default);
}
