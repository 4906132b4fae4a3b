namespace Ixrito.Chat.Storage;

/// <summary>
/// (6) The result of parsing the settings: the settings and their problems.
/// Any error blocks the save.
/// </summary>
public sealed record SettingsParse(ChatSettingsData Settings, IReadOnlyList<SettingsProblem> Problems)
{
    /// <summary>
    /// False when Settings is null, even if no problem is an error.
    /// </summary>
    public bool CanSave => Settings is not null
        && !Problems.Any(static p => p.IsError);
}
