namespace Ixrito.Monitor.Application;

/// <summary>Read filter for the fault dashboard / repro.</summary>
public sealed record FaultQuery(
    string? App = null,
    string? Module = null,
    FaultLevel? MinLevel = null,
    bool IncludeResolved = false,
    int Take = 100);
