namespace Ixrito.Chat.Storage;

/// <summary>Why a schedule's window passed without a run.</summary>
public enum ScheduleSkip
{
    /// <summary>The window was found too late, past <see cref="SchedulePolicy.Grace"/>.</summary>
    MissedWindow,

    /// <summary>The schedule's previous run was still going when the window came.</summary>
    StillRunning
}
