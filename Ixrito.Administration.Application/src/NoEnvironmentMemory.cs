namespace Ixrito.Administration.Application;

/// <summary>No memory bound: the last environment is held for this process only and forgotten at exit.</summary>
public sealed class NoEnvironmentMemory : IEnvironmentMemory
{
    public string? LastEnvironmentId { get; set; }
}
