namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// The terminal verdict of a run together with the activity error when it failed.
/// <see cref="RuntimeUnavailable"/> marks a run that could not be attempted because
/// the integration runtime serving it is unreachable — a gap the operator fixes at
/// the runtime, not an activity defect.
/// </summary>
public sealed record RunCompletion(RunState State, string? Error, bool RuntimeUnavailable = false);
