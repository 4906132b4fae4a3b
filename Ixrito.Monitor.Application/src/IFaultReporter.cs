namespace Ixrito.Monitor.Application;

/// <summary>
/// The one way the monitoring module hears about a failure observed in another module. The monitoring framework
/// must not reference those modules, so it declares this abstraction and the web layer routes each observed
/// failure here, tagged with the <see cref="FaultOrigin"/> that recognises it. Callers pass the live exception
/// object; the reporter distils it into a plain <see cref="Fault"/> snapshot (type / message / stack / time).
/// </summary>
public interface IFaultReporter
{
    /// <summary>Records <paramref name="exception"/> as a fault raised at <paramref name="origin"/>.</summary>
    void Report(Exception exception, FaultOrigin origin, FaultLevel level = FaultLevel.Error);
}
