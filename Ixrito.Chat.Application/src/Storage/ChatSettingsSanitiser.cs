/*
 * Rebuilds a chat settings record as a copy in which every numeric field is passed through
 * SettingsBounds.Clamp with fixed bounds and each string field is checked against a small set of
 * allowed values or given a default. Unknown themes become "dark", unknown interaction modes
 * become "manual", and null text fields become empty strings.
 */
namespace Ixrito.Chat.Storage;

/// <summary>
/// Keeps persisted chat settings inside the ranges the UI bothers to offer.
/// </summary>
public static class ChatSettingsSanitiser
{
    /// <summary>
    /// ReadingWidth stays null when unset and is only bounded when present, so "no preferred width"
    /// survives sanitising; a send key such as "ctrlEnter" falls back to "enter", since only
    /// "cmdEnter" is kept.
    /// </summary>
    public static ChatSettingsData Sanitise(ChatSettingsData s) => s with
    {
        FontScale = SettingsBounds.Clamp(s.FontScale, 0.8f, 1.6f, 1.08f),
        LineHeight = SettingsBounds.Clamp(s.LineHeight, 1.2f, 2.0f, 1.55f),
        ParagraphSpacing = SettingsBounds.Clamp(s.ParagraphSpacing, 2f, 24f, 10f),
        ListItemSpacing = SettingsBounds.Clamp(s.ListItemSpacing, 2f, 16f, 6f),
        MessageSpacing = SettingsBounds.Clamp(s.MessageSpacing, 6f, 36f, 18f),
        Theme = s.Theme is "dark" or "light" or "system" ? s.Theme : "dark",
        ReadingWidth = s.ReadingWidth is float width
            ? SettingsBounds.Clamp(width, 630f, 2000f, 720f)
            : null,

        ComposerMaxLines = SettingsBounds.Clamp(s.ComposerMaxLines, 2, 24),
        ComposerSendKey = s.ComposerSendKey == "cmdEnter" ? "cmdEnter" : "enter",
        ComposerPlaceholder = s.ComposerPlaceholder ?? "",
        MaxToolCalls = SettingsBounds.Clamp(s.MaxToolCalls, 1, 500),
        ToolTimeoutSeconds = SettingsBounds.Clamp(s.ToolTimeoutSeconds, 5, 3600),

        DefaultInteractionMode = s.DefaultInteractionMode is "manual" or "auto" or "plan" ? s.DefaultInteractionMode : "manual",
        HistoryBudgetChars = SettingsBounds.Clamp(s.HistoryBudgetChars, 4000, 2_000_000),
        KeepSessionDays = SettingsBounds.Clamp(s.KeepSessionDays, 0, RetentionSettings.MaxKeepDays),
        AttachmentCacheMb = SettingsBounds.Clamp(s.AttachmentCacheMb, 0, RetentionSettings.MaxCacheMb),

        LogLevel = AdvancedSettings.NormaliseLevel(s.LogLevel),
        KeepLogsDays = SettingsBounds.Clamp(s.KeepLogsDays, 0, 36500),
        RequestTimeoutSeconds = SettingsBounds.Clamp(s.RequestTimeoutSeconds, 5, 3600),
        ServerProbeSeconds = SettingsBounds.Clamp(s.ServerProbeSeconds, 5, 3600),

        DefaultModel = s.DefaultModel ?? "",
        SystemPrompt = s.SystemPrompt ?? "",

    };

    /// <summary>
    /// A missing record stays null rather than turning into defaults, so callers can still tell
    /// that no settings were stored.
    /// </summary>
    public static ChatSettingsData? SanitiseOrNull(ChatSettingsData? s) => s is null ? null : Sanitise(s);
}
