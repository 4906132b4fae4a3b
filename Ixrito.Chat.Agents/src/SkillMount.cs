namespace Ixrito.Chat.Agents;

/// <summary>Skill mounting decision for a skill-enabled run.</summary>
/// <param name="ProjectRoots">Project skill directories; may be empty.</param>
/// <param name="GlobalRoot">Global skill directory; <see langword="null"/> when none is set.</param>
/// <param name="EnabledFileSkills">Approved skill names.</param>
public sealed record SkillMount(
    IReadOnlyList<string> ProjectRoots,
    string? GlobalRoot,
    IReadOnlyCollection<string> EnabledFileSkills);
