namespace Ixrito.Chat.Storage;

/// <summary>
/// How a run ended, or that it is still running.
/// </summary>
public enum AgentRunStatus
{
    /// <summary>The engine is still writing into it.</summary>
    Running,
    /// <summary>Ran to its own conclusion.</summary>
    Done,
    /// <summary>A person or a schedule asked it to stop between steps.</summary>
    Stopped,
    /// <summary>Timed out, was interrupted, was refused, or faulted.</summary>
    Failed,

    /// <summary>The same as <see cref="Done"/>.</summary>
    Completed = Done
}

/// <summary>What started a run.</summary>
public enum AgentRunTrigger
{
    /// <summary>
    /// Recorded with each run so that scheduled and manual runs can be told apart.
    /// </summary>
    Manual,
    Schedule,
    Event
}
