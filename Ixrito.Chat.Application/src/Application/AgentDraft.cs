namespace Ixrito.Chat.Application;

using System.Collections.Generic;

/// <summary>
/// The input of a chat-agent edit — the trimmed name, the raw instruction text, the chosen
/// model, the two filesystem toggles, and the ticked tools and projects.
/// </summary>
/// <param name="Name">The trimmed agent name.</param>
/// <param name="Instructions">Free text for the agent's instructions.</param>
/// <param name="Model">The chosen model.</param>
/// <param name="SolutionTools">Whether the agent has the solution's chat tools.</param>
/// <param name="FolderTools">Whether, alongside that, the agent can read or write files.</param>
/// <param name="TickedGrants">The tool grants ticked for the agent.</param>
/// <param name="TickedProjectIds">The projects ticked for the agent.</param>
/// <param name="RunnerId">The picked runner's routing id — <c>null</c> when this agent runs on its host's own local connection.</param>
/// <param name="TickedSkillIds">Ids of the agent skills ticked for this agent — <c>null</c> when none were given.</param>
/// <param name="ContributedGrants">The grants the modules contribute for this draft's model — <c>null</c> when none were given.</param>
/// <param name="OfferedModuleIds">The modules offered for this draft's model — <c>null</c> when none were given.</param>
/// <param name="TickedModuleIds">The modules ticked for the agent — <c>null</c> when none were given.</param>
public sealed record AgentDraft(
    string Name,
    string Instructions,
    string Model,
    bool SolutionTools,
    bool FolderTools,
    IReadOnlyList<string> TickedGrants,
    IReadOnlyList<string> TickedProjectIds,
    string? RunnerId = null,
    IReadOnlyList<string>? TickedSkillIds = null,
    IReadOnlyList<ChatToolGrant>? ContributedGrants = null,
    IReadOnlyList<string>? OfferedModuleIds = null,
    IReadOnlyList<string>? TickedModuleIds = null)
{
    /// <summary>
    /// Gets <see cref="ContributedGrants"/> with the null meaning resolved — empty when no
    /// grants were contributed.
    /// </summary>
    public IReadOnlyList<ChatToolGrant> Contributed => ContributedGrants ?? [];
}
