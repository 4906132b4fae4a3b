namespace Ixrito.Chat.Storage;

/// <summary>What the last probe of a runner found.</summary>
public enum RunnerStatus
{
    /// <summary>Not contacted yet.</summary>
    Unknown,

    /// <summary>Answered the last probe.</summary>
    Up,

    /// <summary>Did not answer the last probe.</summary>
    Down,

    /// <summary>The same as <see cref="Up"/>.</summary>
    Online = Up,

    /// <summary>The same as <see cref="Down"/>.</summary>
    Offline = Down
}
