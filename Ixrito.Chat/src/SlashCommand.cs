namespace Ixrito.Chat;

/// <summary>A slash command with its note and whether it is visible by default.</summary>
public sealed record SlashCommand(string Name, string Note, bool DefaultVisible);
