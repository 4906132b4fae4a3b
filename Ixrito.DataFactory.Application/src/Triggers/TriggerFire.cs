using Ixrito.DataFactory.Application.Monitoring;

namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>
/// The outcome of one trigger execution: the slot it ran for, the pipeline runs it started, and
/// any of its pipelines it refused to start.
/// </summary>
public sealed record TriggerFire(
    string TriggerId,
    DateTimeOffset Slot,
    IReadOnlyList<StartedRun> Runs,
    IReadOnlyList<string> Refused,
    RunWindow Window = null);
