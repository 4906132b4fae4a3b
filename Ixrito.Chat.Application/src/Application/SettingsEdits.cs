using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// Settings-page views of the saved preferences. One row ↔ one flat set of editable
/// values ↔ one record built on top of the current <see cref="ChatSettingsData"/> — this
/// is what keeps the shell's SettingsModel a thin binder and lets the whole contract be
/// tested without Avalonia. Account-owned and UI-owned members of the record are
/// carried through untouched.
/// </summary>
public static class SettingsEdits
{
    /// <summary>The theme for a theme-picker index. Index 2 is <c>system</c>; anything else but 1 is dark.</summary>
    public static string ThemeFor(int index) => index switch
    {
        1 => "light",
        2 => "system",
        _ => "dark",
    };

    /// <summary>
    /// Inverse of ThemeFor for known names; a null or unrecognised theme maps to index 0, the dark
    /// entry, so the picker always has a valid selection.
    /// </summary>
    public static int ThemeIndexFor(string? theme) => theme switch
    {
        "light" => 1,
        "system" => 2,
        _ => 0,
    };

    /// <summary>
    /// Each section builder copies the current record with only its own fields replaced and stamps
    /// UpdatedUtc, so edits on one section never reset another section's values.
    /// </summary>
    public static ChatSettingsData Appearance(ChatSettingsData s, AppearanceValues v, DateTime now) => s with
    {
        UpdatedUtc = now,
        FontScale = v.FontScale,
        Theme = ThemeFor(v.ThemeIndex),
        LineHeight = v.Density.LineHeight,
        ParagraphSpacing = v.Density.ParagraphSpacing,
        ListItemSpacing = v.Density.ListItemSpacing,
        MessageSpacing = v.Density.MessageSpacing,
        ReadingWidth = v.ReadingWidth,
        ExpandActivityWhileRunning = v.ExpandActivityWhileRunning,
        ReduceMotion = v.ReduceMotion,
    };

    /// <summary>
    /// An unparseable max-lines entry falls back to the saved value instead of clearing it.
    /// </summary>
    public static ChatSettingsData Composer(ChatSettingsData s, ComposerValues v, DateTime now) => s with
    {
        UpdatedUtc = now,
        ComposerSendKey = v.SendKey,
        ComposerMaxLines = ComposerSettings.ParseLines(v.MaxLinesText, s.ComposerMaxLines),
        ComposerPlaceholder = v.Placeholder,
        RestoreDraftOnReopen = v.RestoreDraft,
        ParkDraftOnStagedRestore = v.ParkDraft,
        ShowStageButton = v.ShowStage,
        ShowAttachButton = v.ShowAttach,
        ShowLinkFoldersButton = v.ShowLinkFolders,
        ShowModelChip = v.ShowModelChip,
        ShowDictateButton = v.ShowDictate,
        SendDictationImmediately = v.SendDictationImmediately,
        OpenDrawerOnSlash = v.OpenDrawerOnSlash,
        VisibleSlashCommands = v.VisibleSlashCommands,
    };

    /// <summary>
    /// Retention text fields fall back to the saved values when they do not parse, so a half-typed
    /// number never overwrites a good setting.
    /// </summary>
    public static ChatSettingsData DataSync(ChatSettingsData s, DataSyncValues v, DateTime now) => s with
    {
        UpdatedUtc = now,
        GroundingEnabled = v.Grounding,
        SyncToSpark = v.SyncToSpark,
        KeepSessionDays = RetentionSettings.ParseKeepDays(v.KeepSessionDaysText, s.KeepSessionDays),
        AttachmentCacheMb = RetentionSettings.ParseCacheMb(v.CacheLimitMbText, s.AttachmentCacheMb),
    };

    /// <summary>
    /// The mode is stored as its lower-case enum name. Grants that the page did not offer are kept
    /// from the saved record rather than dropped.
    /// </summary>
    public static ChatSettingsData AgentDefaults(ChatSettingsData s, AgentDefaultsValues v, DateTime now) => s with
    {
        UpdatedUtc = now,
        DefaultInteractionMode = v.Mode.ToString().ToLowerInvariant(),
        AutoApproveReadOnly = v.AutoApproveReadOnly,
        RememberApprovals = v.RememberApprovals,
        MaxToolCalls = PositiveOr(v.MaxToolCallsText, s.MaxToolCalls),
        ToolTimeoutSeconds = PositiveOr(v.ToolTimeoutText, s.ToolTimeoutSeconds),
        EnabledToolGrants = ChatToolPolicy.KeepUnoffered(v.EnabledGrants, v.OfferedGrants, s.EnabledToolGrants),
    };

    /// <summary>
    /// Both timeouts are parsed within 5 to 3,600 seconds, with the saved value as the fallback.
    /// </summary>
    public static ChatSettingsData Advanced(ChatSettingsData s, AdvancedValues v, DateTime now) => s with
    {
        UpdatedUtc = now,
        LogRawTraffic = v.LogRawTraffic,
        KeepStreamTimings = v.KeepStreamTimings,
        LogLevel = AdvancedSettings.NormaliseLevel(v.LogLevelText),
        RequestTimeoutSeconds = AdvancedSettings.ParseSeconds(v.RequestTimeoutText, s.RequestTimeoutSeconds, 5, 3_600),
        ServerProbeSeconds = AdvancedSettings.ParseSeconds(v.ServerProbeText, s.ServerProbeSeconds, 5, 3_600),
        TrustPinnedSparkCertificate = v.TrustPinnedCertificate,
        // Null means the control was disabled; keep whatever was there.
        ExperimentSplitView = v.SplitView ?? s.ExperimentSplitView,
        ExperimentInlineFormRendering = v.InlineFormRendering ?? s.ExperimentInlineFormRendering,
        ExperimentVoiceInput = v.VoiceInput ?? s.ExperimentVoiceInput,
    };

    /// <summary>
    /// Zero, negative or non-numeric text keeps the current value; for example "0" or "abc" with
    /// current 20 gives 20, while "15" gives 15.
    /// </summary>
    private static int PositiveOr(string text, int current)
        => int.TryParse(text, out var v) && v > 0 ? v : current;
}
