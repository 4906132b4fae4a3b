namespace Ixrito.Chat.Storage;

/// <summary>
/// (8) One line-level problem found in the settings. Warnings never block a save.
/// </summary>
public sealed record SettingsProblem(int Line, string Message, bool IsError);
