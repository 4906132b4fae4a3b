namespace Ixrito.Chat;

/// <summary>
/// Unknown is the default value, before any probe has run.
/// </summary>
public enum ChatServerState
{
    Unknown,
    Offline,
    Starting,
    Online
}

public enum ChatRole
{
    System,
    User,
    Assistant
}

/// <summary>
/// Plan and Auto are the values read into DefaultInteractionMode from "agents.defaultMode".
/// </summary>
public enum ChatInteractionMode
{
    Manual,
    Auto,
    Plan,

    /// <summary>The same as <see cref="Auto"/>: acts, approving read-only calls by itself.</summary>
    Guided = Auto,

    /// <summary>The same as <see cref="Plan"/>: proposes without acting.</summary>
    Planning = Plan
}

/// <summary>
/// How often a schedule fires.
/// </summary>
public enum ScheduleCadence
{
    /// <summary>Every N seconds, from the schedule's own clock.</summary>
    Interval,

    /// <summary>At a time of day, once.</summary>
    Daily,

    /// <summary>At a time of day, on the days it names.</summary>
    Weekly,

    /// <summary>Never on its own; fired from the app or a hook.</summary>
    OnDemand,

    /// <summary>The same as <see cref="Interval"/>, whose interval defaults to 60 minutes.</summary>
    Hourly = Interval
}

/// <summary>Where one tool step stands.</summary>
public enum ChatToolPhase
{
    /// <summary>The tool was handed to its model and has not finished yet.</summary>
    Started,

    /// <summary>The tool returned.</summary>
    Completed,

    /// <summary>The tool faulted.</summary>
    Failed,

    /// <summary>The same as <see cref="Started"/>.</summary>
    Running = Started,

    /// <summary>The same as <see cref="Completed"/>.</summary>
    Done = Completed
}
