namespace Ixrito.Chat;

/// <summary>A user-authored skill: its frontmatter fields and its markdown body.</summary>
public sealed record SkillDraft(string Name, string Description, string License,
    string Compatibility, string Body);
