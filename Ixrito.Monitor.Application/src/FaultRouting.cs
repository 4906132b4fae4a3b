using Ixrito.Application;

namespace Ixrito.Monitor.Application;

/// <summary>
/// Wires fire-and-forget work to fault capture: takes a <see cref="PendingWork"/> and reports every
/// exception it observes through the given <see cref="IFaultReporter"/>. This lives in the monitoring module
/// because it bridges the two standalone frameworks (work tracker → fault store); neither framework
/// references the other, so the core stays module-agnostic.
/// </summary>
public static class FaultRouting
{
    /// <summary>
    /// Routes every exception observed by <paramref name="pending"/> into the fault store via
    /// <paramref name="reporter"/>, tagged with <paramref name="origin"/>, at <see cref="FaultLevel.Error"/>.
    /// </summary>
    public static PendingWork ReportFaultsTo(this PendingWork pending, IFaultReporter reporter, FaultOrigin origin)
    {
        // All three are checked here, before subscribing, so a null argument fails at the call
        // site rather than later inside the Faulted handler.
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(reporter);
        ArgumentNullException.ThrowIfNull(origin);

        // The handler captures reporter and origin and stays attached for the life of pending;
        // every fault it raises is reported at Error, whatever its cause.
        pending.Faulted += exception => reporter.Report(exception, origin, FaultLevel.Error);

        return pending;
    }
}
