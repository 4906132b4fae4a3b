using Ixrito.Application;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Composition;

/// <summary>
/// Wires the agent editor's Save: the form becomes an agent draft, the service checks it and
/// builds the record, and only a record that passes is stored — a refusal stays on the form.
/// </summary>
public static class AgentEditorWiring
{
    /// <summary>Saves the agent, then closes the dialog and hands the stored record on.</summary>
    public static void AttachSave(
        ChatAgentEditor editor,
        Button save,
        ChatAgentData? existing,
        AgentService agents,
        PendingWork work,
        Action closeDialog,
        Action<ChatAgentData> onSaved)
    {
        save.Clicked += () =>
        {
            // A new agent starts from an empty record; an existing one keeps what the form does not show.
            var current = existing ?? ChatAgentData.Create(Guid.NewGuid().ToString("n"), "", DateTime.UtcNow);
            var prepared = agents.Prepare(new AgentDraft(
                editor.Name.Text,
                editor.Instructions.Text,
                editor.Model.Text.Trim(),
                editor.SolutionTools.IsOn,
                editor.FolderTools.IsOn,
                editor.TickedGrants,
                editor.TickedProjectIds,
                editor.SelectedRunnerId,
                editor.TickedSkillIds,
                editor.ContributedGrants,
                editor.OfferedModuleIds,
                editor.TickedModuleIds), current);
            if (prepared.Agent is not { } agent)
            {
                editor.ShowNameError(prepared.Error ?? "That agent could not be saved.");
                return;
            }
            work.Track(Commit(agent));
        };

        async Task Commit(ChatAgentData agent)
        {
            await agents.CommitAsync(agent, CancellationToken.None).ConfigureAwait(true);
            closeDialog();
            onSaved(agent);
        }
    }
}
