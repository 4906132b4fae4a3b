/*
 * Handlers that the app wiring runs for settings edits, navigation, projects, agents, runs and the
 * workflow canvas. Most handlers read the current lists from `cache` by blocking on
 * `GetAwaiter().GetResult()`, then rebuild view rows, show a page on `shell` and move
 * `nav.SelectedIndex` to match. Settings edits replace the shared `settings` snapshot first and
 * then hand the save task to `work.Track` without awaiting it. Async service calls post their UI
 * refresh back through `dispatcher.Post`. Small helper objects (`ProjectEditor`, `ProjectRow`,
 * `AgentDetail`, `AgentProjectToggle`, `RunRows`) carry the per-call state that later button and
 * dialog callbacks need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using Ixrito.Workflows;
using Ixrito.Workflows.Ui;
using SkiaSharp;

namespace Ixrito.Chat.Composition;

internal static partial class ChatAppComposition
{
    private sealed partial class AppWiring
    {
        /// <summary>
        /// Builds a new settings snapshot from the agent-defaults view, stamped with the current
        /// UTC time, and copies its two approval flags onto the open chat panels. `settings` is
        /// reassigned before the loop so the panels read the new values.
        /// </summary>
        internal void SaveAgentDefaults()
        {
            settings = SettingsEdits.AgentDefaults(settings, new AgentDefaultsValues(settingsView.DefaultMode, settingsView.AutoApproveReadOnly.IsOn, settingsView.RememberApprovals.IsOn, settingsView.MaxToolCalls.Text, settingsView.ToolTimeout.Text, settingsView.EnabledGrants, settingsView.OfferedGrants), DateTime.UtcNow);
            // `OfType<ChatPanel>` drops whichever of the two bench slots is null, so a
            // single-panel bench gets only one update.
            foreach (var panel in new ChatPanel[] { bench.First, bench.Second }.OfType<ChatPanel>())
            {
                panel.AutoApproveReadOnly = settings.AutoApproveReadOnly;
                panel.RememberApprovals = settings.RememberApprovals;
            }
            // The save is tracked, not awaited, and uses `CancellationToken.None`, so
            // `RefreshLists` runs before the write has finished.
            work.Track(settingsService.SaveAsync(settings, CancellationToken.None));
            RefreshLists();
        }

        internal void SaveAdvanced()
        {
            // Each experiment toggle is looked up by key. `?.IsOn` passes null instead of throwing
            // when the view has no toggle for that key.
            settings = SettingsEdits.Advanced(settings, new AdvancedValues(settingsView.LogRawTraffic.IsOn, settingsView.KeepStreamTimings.IsOn, settingsView.LogLevel.Text, settingsView.RequestTimeout.Text, settingsView.ServerProbeInterval.Text, settingsView.TrustPinnedCertificate.IsOn, settingsView.ExperimentFor("splitView")?.IsOn, settingsView.ExperimentFor("inlineFormRendering")?.IsOn, settingsView.ExperimentFor("voiceInput")?.IsOn), DateTime.UtcNow);
            // Unlike `SaveAgentDefaults`, this pushes nothing to the chat panels and does not
            // refresh lists.
            work.Track(settingsService.SaveAsync(settings, CancellationToken.None));
        }

        internal void ShowSettingsJson()
        {
            // Serializes the live snapshot. Unlike `FormatSettingsJson`, no leftover parse content
            // is passed as the second argument.
            settingsView.JsonText = SettingsDocument.ToJson(settings, null);
        }

        internal JsonValidation ValidateSettingsJson(string text)
        {
            // Parses against the current settings and discards the extra content. Only problems
            // flagged `IsError` are counted, so warnings do not change the count.
            var parse = SettingsDocument.Parse(text, settings, out _);
            return new JsonValidation(parse.CanSave, parse.Problems.Count(p => p.IsError));
        }

        internal string FormatSettingsJson(string text)
        {
            // `extra` keeps whatever the parse did not map onto settings, so reformatting writes
            // it back out instead of losing it.
            var parse = SettingsDocument.Parse(text, settings, out var extra);
            if (parse.Settings != null)
            {
                return SettingsDocument.ToJson(parse.Settings, extra);
            }
            // Callers get null when the text could not be turned into settings at all.
            return null;
        }

        /// <summary>
        /// These five handlers forward to optional callbacks and do nothing when none is set.
        /// </summary>
        internal void AddAccount()
        {
            onAddAccount?.Invoke();
        }

        internal void RemoveAccount(string id)
        {
            onRemoveAccount?.Invoke(id);
        }

        internal void SelectAccount(string id)
        {
            onSelectAccount?.Invoke(id);
        }

        internal void SaveSettings()
        {
            onSaveSettings?.Invoke();
        }

        internal void AppearanceChanged()
        {
            onAppearanceChanged?.Invoke();
        }

        /// <summary>
        /// Collects the dialog's state on a `ProjectEditor` so the Save, Delete, Schedule and
        /// Link-folder handlers can share it after this method returns.
        /// </summary>
        internal void EditProject(string projectId)
        {
            var editor = new ProjectEditor();
            editor.owner = this;
            editor.projectId = projectId;
            editor.scene = shell.Scene;
            // Returns before any cache read or control is created when no scene is available to
            // host the dialog.
            if (editor.scene == null)
            {
                return;
            }

            var projects = cache.ListProjectsAsync(CancellationToken.None).GetAwaiter().GetResult();
            // The match is decided by `editor.IsProject`. With no match, the fields start empty
            // and the dialog acts as a new-project form.
            editor.existing = projects.FirstOrDefault(editor.IsProject);
            editor.name = new TextBox
            {
                Text = editor.existing?.Name ?? "",
                Placeholder = "Project name",
                Bounds = SKRect.Create(0f, 0f, 0f, 34f),
            };
            editor.memory = new TextArea
            {
                Text = editor.existing?.Memory ?? "",
                Placeholder = "Project memory — instructions injected into every session in this project",
                Bounds = SKRect.Create(0f, 0f, 0f, 90f),
            };
            // `ToList` makes a separate list, so linking or removing folders in the dialog leaves
            // the existing project's collection untouched.
            editor.folders = (editor.existing?.Folders ?? Array.Empty<LinkedFolder>()).ToList();
            editor.folderStack = new StackPanel { Spacing = 4f, AutoSize = true, StretchCross = true };
            // Must follow the creation of `folderStack`, which `RenderFolders` fills.
            editor.RenderFolders();

            var linkFolder = new Button
            {
                Text = "Link folder…",
                Variant = ButtonVariant.Secondary,
                Bounds = SKRect.Create(0f, 0f, 130f, 30f),
            };
            linkFolder.Clicked += editor.LinkFolder;

            var form = new StackPanel { Spacing = 6f, AutoSize = true, StretchCross = true };
            form.Children.Add(new TextBlock { Text = "Name", FontSize = 11.5f });
            form.Children.Add(editor.name);
            form.Children.Add(new TextBlock { Text = "Project memory", FontSize = 11.5f });
            form.Children.Add(editor.memory);
            form.Children.Add(new TextBlock { Text = "Linked folders — read is automatic, Write is opt-in per folder", FontSize = 11.5f });
            form.Children.Add(editor.folderStack);
            form.Children.Add(linkFolder);

            editor.dialog = new Dialog
            {
                Title = editor.existing == null ? "New project" : "Project — " + editor.existing.Name,
                Content = form,
                Width = 560f,
            };
            var cancel = Dismiss(editor.dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
            // Delete and Schedule are offered only when editing a project that already exists.
            if (editor.existing != null)
            {
                var delete = new Button { Text = "Delete project", Variant = ButtonVariant.Secondary };
                delete.Clicked += editor.DeleteProject;
                editor.dialog.LeftButtons.Add(delete);
                var schedule = new Button { Text = "Schedule…", Glyph = IconGlyph.Clock, Variant = ButtonVariant.Ghost };
                schedule.Clicked += editor.Schedule;
                editor.dialog.LeftButtons.Add(schedule);
            }
            var save = new Button { Text = "Save" };
            save.Clicked += editor.Save;
            // Cancel is added before Save, so Save is the last button in the row.
            editor.dialog.Buttons.Add(cancel);
            editor.dialog.Buttons.Add(save);
            editor.scene.ShowDialog(editor.dialog, null);
        }

        internal void ShowSettings()
        {
            LoadSettingsView();
            shell.ShowPage(settingsPage);
            nav.SelectedIndex = NavIndexOf("Settings");
        }

        internal void OpenLink(string url)
        {
            // The check is case-insensitive and matches on prefix alone, so both "http" and
            // "https" links open and every other scheme is ignored.
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                OpenUrl(url);
            }
        }

        internal async Task AddProjectDocumentAsync(string projectId, ProjectDocument doc)
        {
            await projectService.AddDocumentAsync(projectId, doc, CancellationToken.None);
            // Refreshes through the dispatcher because the code after the await can run off the UI
            // thread.
            dispatcher.Post(_ =>
            {
                RefreshProjects();
                RefreshLists();
            }, null);
        }

        /// <summary>
        /// Rebuilds the projects page from scratch on each call: header, New project button, then
        /// one horizontal line per cached project.
        /// </summary>
        internal void RefreshProjects()
        {
            projectRows.Children.Clear();
            projectRows.Children.Add(new TextBlock { Text = "Projects", FontSize = 18f, Bounds = SKRect.Create(0f, 0f, 0f, 28f) });
            var newProject = new Button
            {
                Text = "New project",
                Variant = ButtonVariant.Primary,
                Bounds = SKRect.Create(0f, 0f, 140f, 32f),
            };
            newProject.Clicked += NewProject;
            projectRows.Children.Add(newProject);

            foreach (var project in cache.ListProjectsAsync(CancellationToken.None).GetAwaiter().GetResult())
            {
                // Each row gets its own `ProjectRow`, so each Edit and Add-doc click acts on its
                // own project.
                var row = new ProjectRow();
                row.owner = this;
                row.project = project;
                var line = new StackPanel
                {
                    Orientation = Ixrito.Orientation.Horizontal,
                    Spacing = 10f,
                    AutoSize = true,
                    Bounds = SKRect.Create(0f, 0f, 0f, 32f),
                };
                line.Children.Add(new TextBlock { Text = row.project.Name, FontSize = 14f, Bounds = SKRect.Create(0f, 0f, 220f, 24f) });
                // For example, 2 folders and 1 document read "2 folder(s) · 1 doc(s)".
                line.Children.Add(new TextBlock
                {
                    Text = $"{row.project.Folders.Count} folder(s) · {row.project.Documents.Count} doc(s)",
                    FontSize = 11.5f,
                    Bounds = SKRect.Create(0f, 0f, 160f, 24f),
                });
                var edit = new Button
                {
                    Text = "Edit",
                    Variant = ButtonVariant.Secondary,
                    Bounds = SKRect.Create(0f, 0f, 60f, 26f),
                };
                // `row.id` is filled in before the click handlers are attached.
                row.id = row.project.Id;
                edit.Clicked += row.Edit;
                line.Children.Add(edit);
                var addDoc = new Button
                {
                    Text = "Add doc…",
                    Variant = ButtonVariant.Secondary,
                    Bounds = SKRect.Create(0f, 0f, 90f, 26f),
                };
                addDoc.Clicked += row.AddDocument;
                line.Children.Add(addDoc);
                // Document names are appended to the same horizontal line, so a project with many
                // documents gives a wide row.
                foreach (var document in row.project.Documents)
                {
                    line.Children.Add(new TextBlock { Text = document.Name, FontSize = 10.5f, Bounds = SKRect.Create(0f, 0f, 140f, 24f) });
                }
                projectRows.Children.Add(line);
            }
        }

        internal void NewProject()
        {
            // Passes null as the project id, going through the bench's project-edit event.
            bench.RaiseProjectEdit(null);
        }

        internal ChatSettingsData CurrentSettings()
        {
            return settings;
        }

        internal void ShowChats()
        {
            shell.ShowPage(bench);
            nav.SelectedIndex = NavIndexOf("Chats");
        }

        internal void ShowRuns()
        {
            RefreshRuns();
            shell.ShowPage(shell.RunsPage);
            nav.SelectedIndex = NavIndexOf("Runs");
        }

        internal void ShowProjects()
        {
            RefreshProjects();
            shell.ShowPage(projectsPage);
            nav.SelectedIndex = NavIndexOf("Projects");
        }

        internal void ShowAgents()
        {
            RefreshAgents();
            shell.ShowPage(agentsPage);
            nav.SelectedIndex = NavIndexOf("Agents");
        }

        internal void ShowSettingsCategory(ChatSettingsCategory? category)
        {
            // A null category keeps whichever category the settings view already shows.
            if (category.HasValue)
            {
                settingsView.SelectedCategory = category.GetValueOrDefault();
            }
            LoadSettingsView();
            shell.ShowPage(settingsPage);
            nav.SelectedIndex = NavIndexOf("Settings");
        }

        internal void RefreshHome()
        {
            homeWiring.Refresh();
        }

        internal bool SendDictationImmediately()
        {
            return settings.SendDictationImmediately;
        }

        /// <summary>
        /// Gives one row per cached agent. The meta text also takes the tool assembly's contributed
        /// grants, and the scope text is built only from the agent's project count.
        /// </summary>
        internal void RefreshAgents()
        {
            var agents = cache.ListAgentsAsync(CancellationToken.None).GetAwaiter().GetResult();
            agentsView.Rows = [.. agents.Select(a => new ChatAgentRow(a.Id, a.Name, AgentCardText.Summary(a.Instructions), AgentCardText.Meta(a.Model, a.ToolGrants, a.SolutionTools, a.FolderTools, toolAssembly.ContributedGrants), AgentCardText.Scope(a.ProjectIds.Count), a.Enabled))];
            // The detail is rebuilt after the rows, so the project ticks match the current
            // selection.
            RefreshAgentDetail();
        }

        internal void OpenRunSession(string runId)
        {
            // Finds the run's session. An unknown run id or a run without a session leaves the
            // page unchanged.
            string sessionId = cache.ListRunsAsync(CancellationToken.None).GetAwaiter().GetResult().FirstOrDefault(r => r.Id == runId)?.SessionId;
            if (string.IsNullOrEmpty(sessionId))
            {
                return;
            }
            bench.OpenSession(sessionId);
            shell.ShowPage(bench);
            nav.SelectedIndex = NavIndexOf("Chats");
        }

        internal void StopRun(string runId)
        {
            // Stopping is tracked, not awaited.
            work.Track(StopRunAsync(runId));
        }

        internal async Task StopRunAsync(string runId)
        {
            // The runs page is refreshed only when the service reports that the stop succeeded.
            if (await runService.StopAsync(runId, CancellationToken.None))
            {
                dispatcher.Post(_ => RefreshRuns(), null);
            }
        }

        internal void ApplyRunsPreferences()
        {
            shell.Runs.ExpandActivityWhileRunning = settings.ExpandActivityWhileRunning;
            // A null `ReduceMotion` setting falls back to the motion preference in `motion`.
            shell.Runs.ReduceMotion = settings.ReduceMotion ?? motion.ReduceMotion;
        }

        /// <summary>
        /// Loads runs together with the five related lists. `RunLookups` lets `ToRunRow` resolve
        /// agent, project, schedule, runner and workflow names for each run.
        /// </summary>
        internal void RefreshRuns()
        {
            var view = new RunRows();
            ApplyRunsPreferences();
            var runs = cache.ListRunsAsync(CancellationToken.None).GetAwaiter().GetResult();
            var agents = cache.ListAgentsAsync(CancellationToken.None).GetAwaiter().GetResult();
            var projects = cache.ListProjectsAsync(CancellationToken.None).GetAwaiter().GetResult();
            var runners = cache.ListRunnersAsync(CancellationToken.None).GetAwaiter().GetResult();
            var schedules = cache.ListSchedulesAsync(CancellationToken.None).GetAwaiter().GetResult();
            var workflows = cache.ListWorkflowsAsync(CancellationToken.None).GetAwaiter().GetResult();
            view.lookups = new RunLookups(agents, projects, schedules, runners, workflows);
            shell.Runs.SetHealth([.. runners.Select(ToHealthRow)]);
            // The label comes from the raw count, for example "3 runs", and also "1 runs".
            shell.Runs.SetRuns([.. runs.Select(view.ToRunRow)], $"{runs.Count} runs");
        }

        internal ChatRunnerHealthRow ToHealthRow(RunnerData r)
        {
            var health = runnerRegistry.HealthOf(r.Id);
            // The status enum name is lowercased for display, and only `RunnerStatus.Online` sets
            // the online flag.
            return new ChatRunnerHealthRow(r.DisplayName, health.Status.ToString().ToLowerInvariant(), health.Status == RunnerStatus.Online);
        }

        internal void RefreshAgentDetail()
        {
            var detail = new AgentDetail();
            detail.id = agentsView.SelectedAgentId;
            // With no selected agent id, the agent list is not read and `selected` stays null.
            detail.selected = detail.id != null
                ? cache.ListAgentsAsync(CancellationToken.None).GetAwaiter().GetResult().FirstOrDefault(detail.IsSelected)
                : null;
            detail.sessions = cache.ListSessionsAsync(CancellationToken.None).GetAwaiter().GetResult();
            // The project ticks come from `detail.ToProjectTick`, using the selection and sessions
            // loaded above.
            agentsView.Projects = [.. cache.ListProjectsAsync(CancellationToken.None).GetAwaiter().GetResult().Select(detail.ToProjectTick)];
        }

        internal void NewAgent()
        {
            OpenPersonaEditor(null);
        }

        internal void AgentSelected(string id)
        {
            // The detail is rebuilt from `agentsView.SelectedAgentId`, not from the argument.
            RefreshAgentDetail();
        }

        internal void OnAgentAction(string id, ChatAgentAction action)
        {
            // Re-reads the agent from the cache. An id that is no longer present ignores the
            // action.
            var agent = cache.ListAgentsAsync(CancellationToken.None).GetAwaiter().GetResult().FirstOrDefault(a => a.Id == id);
            if (agent == null)
            {
                return;
            }
            switch (action)
            {
                case ChatAgentAction.Edit:
                    OpenPersonaEditor(id);
                    return;
                case ChatAgentAction.Duplicate:
                    DuplicateAgent(agent);
                    return;
                case ChatAgentAction.Delete:
                    DeleteAgent(agent);
                    return;
                case ChatAgentAction.Run:
                    // Starts the agent with null as the second argument.
                    RunAgent(agent, null);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Ticking a project, or unticking one when no grants are lost, applies at once. Unticking
        /// that would revoke grants asks first when a scene exists.
        /// </summary>
        internal void SetAgentProject(string agentId, string projectId, bool ticked)
        {
            var toggle = new AgentProjectToggle();
            toggle.owner = this;
            toggle.agentId = agentId;
            toggle.projectId = projectId;
            toggle.ticked = ticked;
            toggle.agent = cache.ListAgentsAsync(CancellationToken.None).GetAwaiter().GetResult().FirstOrDefault(toggle.IsAgent);
            if (toggle.agent == null)
            {
                return;
            }

            // Ticking never loses grants, so that path skips the check with an empty list.
            IReadOnlyList<string> lost = !toggle.ticked
                ? AgentScope.GrantsLostByUnticking(toggle.agent, toggle.projectId, ChatToolPolicy.DefaultEnabledWith(toolAssembly.ContributedGrants), toolAssembly.ContributedGrants)
                : Array.Empty<string>();
            if (lost.Count > 0)
            {
                var currentScene = shell.Scene;
                if (currentScene != null)
                {
                    // Buttons are "Cancel" then "Remove". `toggle.OnConfirm` receives the choice
                    // and decides whether to apply.
                    MessageBox.Show(currentScene, "Remove the last project?", toggle.agent.Name + " becomes available everywhere, and a global agent may hold only read-only tools.\n\nRevoked on save: " + string.Join(", ", lost), toggle.OnConfirm, new[] { "Cancel", "Remove" });
                    return;
                }
            }
            // Also reached when grants would be lost but no scene is available, so the change
            // applies without a prompt.
            toggle.Apply();
        }

        internal void WorkflowEdited(WorkflowEdit edit)
        {
            // Records a snapshot of the graph under the edit's coalesce key, then revalidates.
            workflowHistory.Record(WorkflowGraphSnapshot.Write(shell.Workflows.Canvas.Graph), edit.CoalesceKey);
            ValidateWorkflow();
        }

        internal void CopyText(string text)
        {
            // Does nothing when the events pane has no scene or the scene has no clipboard.
            shell.Workflows.EventsPane.Scene?.Clipboard?.SetText(text);
        }

        internal void WorkflowSummaryChanged(WorkflowSummary summary)
        {
            if (openWorkflowDocument == null)
            {
                return;
            }
            // Updates the open document in place. With no open document the summary change is
            // dropped.
            var document = openWorkflowDocument;
            document.Name = summary.Name;
            document.Description = summary.Description;
        }

        internal void ValidateWorkflow()
        {
            if (shell.Workflows.NothingOpen)
            {
                return;
            }
            // Maps the canvas graph and open document to a workflow document, validates it with
            // null options, and maps the result back to canvas issues.
            shell.Workflows.SetValidation(WorkflowDocumentMapper.ToIssues(WorkflowValidator.Validate(WorkflowDocumentMapper.ToDocument(shell.Workflows.Canvas.Graph, shell.Workflows.DocumentName, openWorkflowDocument), null)));
        }

        internal void RestoreWorkflowSnapshot(string snapshot)
        {
            shell.Workflows.Canvas.Graph = WorkflowGraphSnapshot.Read(snapshot);
            // Clears the selection because it may point at items that the restored graph no longer
            // contains.
            shell.Workflows.Canvas.ClearSelection();
            ValidateWorkflow();
        }

        internal int NavIndexOf(string text)
        {
            // Returns -1 when no item has that text.
            return nav.Items.FindIndex(i => i.Text == text);
        }

        internal void Navigate(int index)
        {
            // An index outside the item list maps to an empty string, which matches no case, so
            // nothing happens.
            switch (index >= 0 && index < nav.Items.Count ? nav.Items[index].Text : "")
            {
                case "New Chat":
                    // New Chat shows the chat bench and moves the highlight to Chats. The other
                    // cases leave the clicked item selected.
                    bench.NewChat();
                    shell.ShowPage(bench);
                    nav.SelectedIndex = NavIndexOf("Chats");
                    return;
                case "Home":
                    RefreshHome();
                    shell.ShowPage(shell.HomePage);
                    return;
                case "Chats":
                    shell.ShowPage(bench);
                    return;
                case "Projects":
                    RefreshProjects();
                    shell.ShowPage(projectsPage);
                    return;
                case "Agents":
                    RefreshAgents();
                    shell.ShowPage(agentsPage);
                    return;
                case "Workflows":
                    shell.ShowPage(shell.WorkflowsPage);
                    return;
                case "Runs":
                    RefreshRuns();
                    shell.ShowPage(shell.RunsPage);
                    return;
                case "Settings":
                    LoadSettingsView();
                    shell.ShowPage(settingsPage);
                    // Settings ends with `break` but has the same effect as the `return`s above.
                    break;
            }
        }

        internal void NewWorkflow()
        {
            // Null for both arguments opens a new, empty workflow.
            OpenWorkflow(null, null);
        }

        internal void Rerun(string runId)
        {
            // Rerunning is tracked, not awaited.
            work.Track(RerunAsync(runId));
        }
    }
}
