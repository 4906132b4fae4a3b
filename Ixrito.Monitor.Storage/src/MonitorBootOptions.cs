namespace Ixrito.Monitor.Storage;

using Ixrito.Persistence;

/// <summary>
/// Process-level knobs for the Monitor service's Mongo-facing wiring.
/// </summary>
/// <param name="FaultRetention">
/// Retention applied to stored Faults. <c>null</c> leaves the retention already stored (the
/// Settings page's), 30 days on a fresh store.
/// Driven from <c>IXRITO_MONITOR_FAULT_TTL_DAYS</c>.
/// </param>
public sealed record MonitorBootOptions(TimeSpan? FaultRetention)
{
    /// <summary>
    /// Builds options from process environment variables. Currently reads
    /// <c>IXRITO_MONITOR_FAULT_TTL_DAYS</c> via the shared
    /// <see cref="DocumentRetention.FromEnvironment(string)"/> helper.
    /// </summary>
    public static MonitorBootOptions FromEnvironment()
        => new(
            FaultRetention: DocumentRetention.FromEnvironment(
                "IXRITO_MONITOR_FAULT_TTL_DAYS"));
}
