namespace Ixrito.Chat;

/// <summary>
/// Per-skill row: the skill's name and description, whether it is built in, and whether
/// it is ticked.
/// </summary>
public sealed record ChatAgentSkillTick(string Name, string Description, bool BuiltIn, bool Ticked);
