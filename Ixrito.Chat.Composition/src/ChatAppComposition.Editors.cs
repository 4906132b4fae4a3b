using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using SkiaSharp;

namespace Ixrito.Chat.Composition;

internal static partial class ChatAppComposition
{
    private sealed partial class AppWiring
    {
        /// <summary>One project dialog: its form, the folders being edited, and its actions.
        /// Nothing is stored until Save.</summary>
        private sealed class ProjectEditor
        {
            internal AppWiring owner = null!;
            internal string? projectId;
            internal UiScene? scene;
            internal ChatProjectData? existing;
            internal TextBox name = null!;
            internal TextArea memory = null!;
            internal List<LinkedFolder> folders = new();
            internal StackPanel folderStack = null!;
            internal Dialog dialog = null!;

            internal bool IsProject(ChatProjectData project) => project.Id == projectId;

            /// <summary>One line per linked folder: its name, Read, the Write switch and Remove.</summary>
            internal void RenderFolders() => FillFolderRows(folderStack, folders);

            internal void LinkFolder()
            {
                var picked = scene?.FileDialogs?.PickFolder("Link a folder to this project");
                // A cancelled pick, or a folder already linked, changes nothing.
                if (string.IsNullOrEmpty(picked) || folders.Any(f => f.Path == picked)) return;
                folders.Add(new LinkedFolder(picked));
                RenderFolders();
            }

            internal void Save()
            {
                var project = owner.projectService.Prepare(existing, new ProjectEdit(name.Text, memory.Text, folders.ToList()));
                // A nameless project is not kept; the dialog stays open.
                if (project is null) return;
                dialog.Close();
                owner.work.Track(owner.projectService.SaveAsync(project, () => owner.dispatcher.Post(_ =>
                {
                    owner.RefreshProjects();
                    owner.RefreshLists();
                    owner.bench.ScopeToProject(project.Id);
                }, null), CancellationToken.None));
            }

            internal void DeleteProject()
            {
                if (existing is null || scene is null) return;
                var project = existing;
                var sessions = owner.cache.ListSessionsAsync().GetAwaiter().GetResult().Count(s => s.ProjectId == project.Id);
                MessageBox.Show(scene, $"Delete {project.Name}?",
                    sessions == 0 ? "The project has no chats." : $"Its {sessions} chat{(sessions == 1 ? "" : "s")} go with it.",
                    index =>
                    {
                        if (index != 1) return;
                        dialog.Close();
                        owner.work.Track(owner.projectService.DeleteAsync(project.Id, () => owner.dispatcher.Post(_ =>
                        {
                            owner.RefreshProjects();
                            owner.RefreshLists();
                        }, null), CancellationToken.None));
                    }, "Cancel", "Delete");
            }

            /// <summary>A schedule for the project: the schedule dialog, for no agent in particular.</summary>
            internal void Schedule()
            {
                dialog.Close();
                owner.OpenSchedulePicker(initial: null, defaultAgentId: existing?.DefaultAgentId);
            }
        }

        /// <summary>One row of the projects page: its project, and its Edit and Add doc actions.</summary>
        private sealed class ProjectRow
        {
            internal AppWiring owner = null!;
            internal ChatProjectData project = null!;
            internal string id = "";

            internal void Edit() => owner.EditProject(id);

            /// <summary>Picks a file and attaches it to the project as a document.</summary>
            internal void AddDocument()
            {
                var path = owner.shell.Scene?.FileDialogs?.OpenFile("Add a document to " + project.Name);
                if (string.IsNullOrEmpty(path)) return;
                byte[] bytes;
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
                // A file over the document limit is refused.
                if (ProjectDocument.FromFile(Path.GetFileName(path), bytes, DateTime.UtcNow) is not { } document)
                {
                    if (owner.shell.Scene is { } scene)
                        MessageBox.Show(scene, "Too large", $"A project document may be at most {ProjectDocument.MaxBytes / 1024} KB.", null, "OK");
                    return;
                }
                owner.work.Track(owner.AddProjectDocumentAsync(id, document));
            }
        }

        /// <summary>The agents page's detail: the selected agent, and its project ticks with each project's chat count.</summary>
        private sealed class AgentDetail
        {
            internal string? id;
            internal ChatAgentData? selected;
            internal IReadOnlyList<ChatSessionHeader> sessions = Array.Empty<ChatSessionHeader>();

            internal bool IsSelected(ChatAgentData agent) => agent.Id == id;

            internal ChatAgentProjectTick ToProjectTick(ChatProjectData project) =>
                new(project.Id, project.Name, sessions.Count(s => s.ProjectId == project.Id),
                    selected?.ProjectIds.Contains(project.Id) == true);
        }

        /// <summary>One project tick on the agents page: applied at once, or after the user agrees
        /// to the grants it takes away.</summary>
        private sealed class AgentProjectToggle
        {
            internal AppWiring owner = null!;
            internal string agentId = "";
            internal string projectId = "";
            internal bool ticked;
            internal ChatAgentData? agent;

            internal bool IsAgent(ChatAgentData candidate) => candidate.Id == agentId;

            /// <summary>The confirmation's answer: Remove (1) applies it, anything else puts the tick back.</summary>
            internal void OnConfirm(int index)
            {
                if (index == 1) Apply();
                else owner.RefreshAgentDetail();
            }

            internal void Apply()
            {
                if (agent is null) return;
                var contributed = owner.toolAssembly.ContributedGrants;
                var updated = AgentScope.WithProject(agent, projectId, ticked, DateTime.UtcNow,
                    ChatToolPolicy.DefaultEnabledWith(contributed), contributed);
                var saving = owner.agentService.CommitAsync(updated, CancellationToken.None);
                owner.work.Track(saving);
                owner.work.Track(saving.ContinueWith(_ => owner.dispatcher.Post(__ =>
                {
                    owner.RefreshAgents();
                    owner.RefreshBrowser();
                }, null), TaskScheduler.Default));
            }
        }

        /// <summary>The runs page's view of the store: the lookups a run row's names come from.</summary>
        private sealed class RunRows
        {
            internal RunLookups lookups = null!;

            internal ChatRunRow ToRunRow(AgentRunData run) =>
                Composition.RunRows.Map(run, lookups, DateTime.UtcNow);
        }
    }
}
