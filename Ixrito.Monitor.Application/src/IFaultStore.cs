namespace Ixrito.Monitor.Application;

/// <summary>A fault's severity.</summary>
public enum FaultLevel
{
    /// <summary>
    /// Declared in rising severity; code that compares or stores these as numbers depends on this
    /// order.
    /// </summary>
    Warning,
    Error,
    Critical,

    /// <summary>The status palette's names for the same levels; declared after the names above,
    /// so a level still prints as Warning, Error or Critical.</summary>
    Mismatch = Error,
    Fail = Critical
}

/// <summary>
/// Persists faults and answers the triage queries the Faults page needs. Everything that keeps the table from
/// drowning in duplicates - folding a repeat into the group row, trimming expired rows - happens inside these
/// methods, against the database, because doing it in the caller would need a read-then-write that two threads
/// can interleave.
/// </summary>
public interface IFaultStore
{
    /// <summary>Records a fault, folding it into its fingerprint's group.</summary>
    Task CaptureAsync(Fault fault, CancellationToken ct = default);

    /// <summary>Everything matching <paramref name="query"/>, grouped.</summary>
    Task<IReadOnlyList<FaultGroup>> GroupsAsync(FaultQuery query, CancellationToken ct = default);

    /// <summary>The most recent individual occurrences behind a group.</summary>
    Task<IReadOnlyList<Fault>> OccurrencesAsync(string fingerprint, int take = 50, CancellationToken ct = default);

    /// <summary>
    /// Sets the group's acknowledgement, or clears it when <paramref name="acknowledgement"/> is <see langword="null"/>.
    /// </summary>
    Task SetAcknowledgedAsync(string fingerprint, FaultStamp? acknowledgement, CancellationToken ct = default);

    /// <summary>
    /// Sets the group's resolution, or clears it when <paramref name="resolution"/> is <see langword="null"/>.
    /// </summary>
    Task SetResolvedAsync(string fingerprint, FaultStamp? resolution, CancellationToken ct = default);

    /// <summary>
    /// The distinct apps worth offering as a filter: those that have faults to filter to.
    /// </summary>
    Task<IReadOnlyList<string>> AppsAsync(CancellationToken ct = default);

    /// <summary>
    /// How many of a module's faults are open and how many closed, for the summary card.
    /// </summary>
    Task<FaultCounts> CountsAsync(FaultCountsQuery query, CancellationToken ct = default);
}
