namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>A just-submitted run paired with the task that completes when it reaches a terminal state.</summary>
public sealed record StartedRun(RunSummary Run, Task<RunCompletion> Completion);
