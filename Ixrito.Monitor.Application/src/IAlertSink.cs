namespace Ixrito.Monitor.Application;

/// <summary>
/// Where an alert goes once it has won its claim. A sink owns no notion of what is interesting, and the evaluator
/// owns no notion of how to deliver it, so one sink can be swapped for another without touching either.
/// </summary>
public interface IAlertSink
{
    /// <summary>Delivers one announcement for <paramref name="group"/>.</summary>
    Task RaiseAsync(FaultGroup group, CancellationToken ct = default);
}
