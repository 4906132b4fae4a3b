using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application
{
    public sealed partial class AgentService
    {
        /// <summary>
        /// Checks an edit and builds the agent it describes on top of <paramref name="current"/>
        /// (a new record for a new agent). The ticked grants are narrowed to what the agent's
        /// scope may hold — an agent with no project holds read-only tools only — and the ticked
        /// modules to the ones offered.
        /// </summary>
        public AgentPrepareResult Prepare(AgentDraft draft, ChatAgentData current)
        {
            ArgumentNullException.ThrowIfNull(draft);
            ArgumentNullException.ThrowIfNull(current);

            var name = draft.Name?.Trim() ?? "";
            if (name.Length == 0)
                return AgentPrepareResult.Invalid("An agent needs a name.");

            var scoped = current with
            {
                Name = name,
                Instructions = draft.Instructions ?? "",
                Model = draft.Model ?? "",
                SolutionTools = draft.SolutionTools,
                FolderTools = draft.FolderTools,
                ProjectIds = [.. draft.TickedProjectIds.Distinct()],
                RunnerId = string.IsNullOrWhiteSpace(draft.RunnerId) ? null : draft.RunnerId,
                SkillIds = draft.TickedSkillIds is null ? current.SkillIds : [.. draft.TickedSkillIds.Distinct()],
                ModuleTools = draft.TickedModuleIds is null
                    ? current.ModuleTools
                    : [.. draft.TickedModuleIds.Where(m => draft.OfferedModuleIds is null || draft.OfferedModuleIds.Contains(m)).Distinct()],
                UpdatedUtc = _clock.GetUtcNow().UtcDateTime,
            };

            return AgentPrepareResult.Ready(scoped with
            {
                ToolGrants = AgentScope.Permitted(scoped, draft.TickedGrants.Distinct(), draft.Contributed),
            });
        }
    }
}
