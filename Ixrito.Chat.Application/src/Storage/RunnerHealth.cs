using Ixrito.Workflows;

namespace Ixrito.Chat.Storage;

/// <summary>
/// (15) One record per runner on a connection test. Unknown means we can't tell
/// whether the runner is reachable.
/// </summary>
public sealed record RunnerHealth(string RunnerId, RunnerStatus Status)
{
    public DateTime? LastSeenUtc { get; init; }
    public IReadOnlyList<string> ReachableRoots { get; init; } = Array.Empty<string>();
    public string? SkillsRoot { get; init; }

    /// <summary>
    /// Status Unknown, with no last-seen time and empty reachable roots.
    /// </summary>
    public static RunnerHealth NeverSeen(string runnerId) => new(runnerId, RunnerStatus.Unknown);
}
