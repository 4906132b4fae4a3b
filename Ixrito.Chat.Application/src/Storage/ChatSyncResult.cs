namespace Ixrito.Chat.Storage;

/// <summary>
/// One pass's worth of sync activity.
/// </summary>
public sealed record ChatSyncResult(int Pushed, int Pulled, bool SettingsMoved, int ProjectsMoved = 0, int Tombstoned = 0)
{
    /// <summary>
    /// Only positive counts or moved settings count; zero or negative counts mean nothing changed.
    /// </summary>
    public bool ChangedAnything => Pushed > 0 || Pulled > 0 || SettingsMoved || ProjectsMoved > 0 || Tombstoned > 0;
}
