using Ixrito.Application;

namespace Ixrito.Monitor.Application;

/// <summary>
/// The application's fault-reporting read and acknowledgement side the admin page uses. Kept thin on purpose - all the
/// dedup / retention policy lives in the <see cref="IFaultStore"/> so it can be enforced by the database.
/// </summary>
public sealed class FaultService
{
    private IFaultStore _store;
    private IOperatorIdentity? _operator;
    private TimeProvider _clock;

    public FaultService(IFaultStore store, IOperatorIdentity? identity, TimeProvider clock)
    {
        _store = store;
        _operator = identity;
        _clock = clock;
    }

    // Optional for callers with no person to name - tests, and an install with no login.
    public FaultService(IFaultStore store) : this(store, null, TimeProvider.System) { }

    // No stamp when the switch is off: the store clears the mark instead.
    private FaultStamp? Stamp(bool on) => on
        ? new FaultStamp(_clock.GetUtcNow(), OperatorIdentity.NameOf(_operator))
        : null;

    /// <summary>The grouped faults matching the query, for the Faults page.</summary>
    public Task<IReadOnlyList<FaultGroup>> ListAsync(FaultQuery query, CancellationToken ct = default) =>
        _store.GroupsAsync(query, ct);

    // How many the recent-occurrences panel shows.
    private const int TakeOccurrences = 50;

    /// <summary>The fingerprint's most recent individual occurrences.</summary>
    public Task<IReadOnlyList<Fault>> OccurrencesAsync(string fingerprint, CancellationToken ct = default) =>
        _store.OccurrencesAsync(fingerprint, TakeOccurrences, ct);

    /// <summary>Acknowledges the group.</summary>
    public Task AcknowledgeAsync(string fingerprint, CancellationToken ct = default) =>
        SetAcknowledgedAsync(fingerprint, true, ct);

    /// <summary>
    /// Marks the group acknowledged or not - the admin page's acknowledgement switch.
    /// </summary>
    public Task SetAcknowledgedAsync(string fingerprint, bool acknowledged, CancellationToken ct = default)
    {
        // Rejected before the store is touched, so an empty fingerprint never reaches a database
        // update.
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        return _store.SetAcknowledgedAsync(fingerprint, Stamp(acknowledged), ct);
    }

    /// <summary>Marks the group resolved.</summary>
    public Task ResolveAsync(string fingerprint, CancellationToken ct = default) =>
        SetResolvedAsync(fingerprint, true, ct);

    /// <summary>
    /// Marks the group resolved or unresolved - the admin page's resolution switch.
    /// </summary>
    public Task SetResolvedAsync(string fingerprint, bool resolved, CancellationToken ct = default)
    {
        // Same guard as acknowledgement; passing false sends a null stamp, which the store treats
        // as clearing the resolution.
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        return _store.SetResolvedAsync(fingerprint, Stamp(resolved), ct);
    }

    /// <summary>The text a fault's Copy button puts on the clipboard: its identifier, type, and message.</summary>
    public static string CopyText(FaultGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Newline-separated in a fixed order, so pasted text always has the fingerprint on its
        // first line.
        return $"{group.Fingerprint}\n{group.Type}\n{group.Message}";
    }
}
