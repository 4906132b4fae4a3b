/*
 * Immutable record of composer settings: send key, maximum lines held as a string, placeholder,
 * draft flags, which controls show, and the visible slash commands.
 */
namespace Ixrito.Chat.Application;

public sealed record ComposerValues(
    string SendKey,
    string MaxLinesText,
    string Placeholder,
    bool RestoreDraft,
    bool ParkDraft,
    bool ShowStage,
    bool ShowAttach,
    bool ShowLinkFolders,
    bool ShowModelChip,
    bool ShowDictate,
    bool SendDictationImmediately,
    bool OpenDrawerOnSlash,
    IReadOnlyList<string> VisibleSlashCommands);
