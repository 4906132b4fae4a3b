/*
 * Builds the chat app's dialogs and the runs they start: streaming a nested workflow run into a
 * pane, listing workflows to choose from, asking the model whether a rendered form meets a goal,
 * and the agent picker, agent editor, linked-folders dialog and account form. Each dialog builder
 * declares its dialog variable as null!, defines local handlers that capture it, and assigns it
 * from shell.ShowDialog last, so handlers only see it once the dialog exists. Edits go to the
 * services through work.Track without being awaited, followed by bench, pane or navigation
 * refreshes. The builders share the wiring's settings, selectedAgent, agents and accounts state.
 */
using System.Runtime.CompilerServices;
using Ixrito.Chat.Agents;
using static Ixrito.Chat.Agents.WorkflowRouting;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using Ixrito.Workflows;

namespace Ixrito.Chat.Composition;

internal static partial class ChatAppComposition
{
    private sealed partial class AppWiring
    {
        /// <summary>
        /// Streams one sub-graph run on behalf of the outer run.
        ///
        /// Its outcome is recorded to the shared, persistent run log — under its own
        /// <see cref="WorkflowRun.WorkflowId"/> — where the workbench's inspector picks it up
        /// just as it does a top-level run.
        /// </summary>
        private async IAsyncEnumerable<ChatDelta> StreamSubWorkflowAsync(
            ChatPanel pane, string workflowId, string input,
            [EnumeratorCancellation] CancellationToken ct)
        {
            // OpenAsync yields null for a missing or unreadable document, which the next step
            // turns into a chat message.
            WorkflowDocument? doc = await workflowService.OpenAsync(workflowId, ct);

            if (doc is null)
            {
                // The failure ends the stream as one normal delta with a stop reason, not as an
                // exception thrown to the consumer.
                yield return new ChatDelta(
                    "That workflow could not be opened — its document is missing or unreadable.", FinishReason: "stop");
                yield break;
            }

            // The recorder sink tags the run with the pane's session and the active project so the
            // recorded outcome lands in the shared cache alongside top-level runs.
            var run = new WorkflowRun(doc, new WorkflowBuildContext(workflowAgents, KnowledgeTools(null), pane.Model),
                sink: new WorkflowRunRecorder(cache) { SessionId = bench.SessionOf(pane), ProjectId = bench.ActiveProjectId })
            {
                // WorkflowId is what the run is recorded under; Mode is copied from the pane.
                WorkflowId = workflowId,
                Mode = pane.Mode,
            };
            // The input becomes a single user message for the pane's model, and each delta is
            // forwarded unchanged.
            await foreach (var delta in run.StreamAsync(
                    new ChatRequest(pane.Model,
                        [new ChatMessage(ChatRole.User, input)]), ct))
                yield return delta;
        }

        private async ValueTask<IReadOnlyList<WorkflowChoice>> WorkflowChoicesAsync(CancellationToken ct)
        {
            // One id and name pair per listed workflow, in the service's order; an empty list when
            // there are none.
            var all = new List<WorkflowChoice>();
            var workflows = await workflowService.ListAsync(ct);
            all.AddRange(workflows.Select(w => new WorkflowChoice(w.Id, w.Name)));
            return all;
        }

        // ...........................................................
        // Messages and chat
        // ...........................................................

        private async Task<(bool Done, string Reply)> VerifyAsync(string goal, byte[] png, CancellationToken ct)
        {
            // Starting empty means a missing client returns (false, "").
            var reply = "";
            if (client is null) { return (false, reply); }
            // Goal and PNG go out together in one user message to the main panel's model, not a
            // pane's, asking for DONE or CONTINUE first.
            await foreach (var delta in client.StreamAsync(new ChatRequest(panel.Model,
                [new ChatMessage(ChatRole.User,
                    "Does this rendered form achieve the goal: \"" + goal + "\"? " +
                    "Reply with DONE or CONTINUE on the first line, then one sentence on what (if " +
                    "anything) is still wrong.",
                    [new ChatImage(png, "image/png")])]), ct))
            {
                // Text deltas are joined in arrival order into the full reply.
                reply += delta.TextDelta;
            }
            var trimmed = reply.Trim();
            // Done when the reply starts with DONE ignoring case and leading space, so "
            // done\nLooks right" gives true; the returned text is the trimmed reply cut to 300
            // characters, so a 450-character reply keeps its first 300.
            return (reply.TrimStart().StartsWith("DONE", StringComparison.OrdinalIgnoreCase), trimmed.Length > 300 ? trimmed[..300] : trimmed);
        }

        // ...........................................................
        // The agent picker
        // ...........................................................

        private void OpenAgentPicker()
        {
            // Assigned at the end from ShowDialog; the handlers below only run on clicks, after
            // that.
            Ixrito.Dialog dialog = null!;

            // The picker closes before the editor opens; a null agent opens the editor for a new
            // one.
            void Open(ChatAgentData? agent)
            {
                dialog.Close();
                OpenAgentEditor(agent);
            }

            void NewAgent() => Open(null);

            // Reloads the bench, then shows the agents page and moves the nav selection to match
            // it.
            void ManageAgents()
            {
                dialog.Close();
                ReloadChatBench();
                shell.ShowPage(agentsPage);
                nav.SelectedIndex = NavIndexOf("Agents");
            }

            var list = new Ixrito.StackPanel();
            // One button per agent; foreach gives each lambda its own picked variable, so every
            // row opens its own agent.
            foreach (var picked in agents)
            {
                var row = new Ixrito.Button
                {
                    Text = ChatIdentity.ResolveName(picked.Name) ?? string.Empty,
                };
                row.Clicked += () => Open(picked);
                list.Children.Add(row);
            }

            var newButton = new Ixrito.Button
            {
                Text = "New agent",
            };
            newButton.Clicked += NewAgent;
            list.Children.Add(newButton);

            var manageButton = new Ixrito.Button
            {
                Text = "Manage agents",
            };
            manageButton.Clicked += ManageAgents;
            list.Children.Add(manageButton);

            dialog = shell.ShowDialog("Agents", list);
        }

        /// <summary>
        /// Asks for confirmation; index 1 is the "Delete" option, matching the order of the choices
        /// passed to Ask.
        /// </summary>
        private void ConfirmDeleteAgent(ChatAgentData agent, Action? afterDelete = null)
        {
            void Answered(int index)
            {
                // Any other answer, including Cancel at index 0, leaves everything untouched.
                if (index != 1) { return; }
                // Clears the selection when it points at the agent being deleted.
                if (selectedAgent?.Id == agent.Id) { selectedAgent = null; }
                // The delete is tracked, not awaited, so the callback and refreshes run without
                // waiting for it to finish.
                work.Track(agentService.DeleteAsync(agent.Id));
                afterDelete?.Invoke();
                ReloadChatBench();
                RefreshNavigation();
            }

            shell.Ask("Delete this agent?", ["Cancel", "Delete"], Answered);
        }

        // ...........................................................
        // The agent editor dialog
        // ...........................................................

        private void OpenAgentEditor(ChatAgentData? existing)
        {
            // A new agent gets a fresh id of 32 hex digits; this id decides the dialog title
            // further down.
            var agentId = existing?.Id ?? Guid.NewGuid().ToString("N");
            IReadOnlyList<string> enabledSkills = existing?.SkillIds ?? [];
            // Set to dialog.Close at the very end; EnableTool calls it null-conditionally.
            Action? closeEditor = null;
            Ixrito.Dialog dialog = null!;

            // Projects are ticked where the existing agent lists them and skills where their name
            // is among its skill ids; for a new agent nothing is ticked.
            var editor = new ChatAgentEditor
            {
                Projects = chatProjects.Select(p => new ChatAgentProjectTick(
                    p.Id, p.Name, 0, existing?.ProjectIds.Contains(p.Id) ?? false)).ToArray(),
                Skills = SkillCatalog.Scan(new[] { skillsRoot }).Skills.Select(s => new ChatAgentSkillTick(
                    s.Name, s.Description, false, enabledSkills.Contains(s.Name))).ToArray(),
            };
            // Runners are offered for the agent's projects, with its current runner preselected.
            editor.SetRunners(RunnerCandidates(existing?.ProjectIds ?? []), existing?.RunnerId);
            editor.Model.Text = existing?.Model ?? "";
            editor.SetToolCatalog(ChatToolPolicy.AgentGrantOptions(toolAssembly), toolAssembly.Modules, existing?.ModuleTools);
            editor.SetGrants(existing?.ToolGrants);
            if (existing is not null)
            {
                // The default toggle starts on when any project names this agent as its default.
                editor.DefaultAgent.IsOn = chatProjects.Any(p => p.DefaultAgentId == existing.Id);
            }

            // Runs when the ticked projects change.
            editor.ScopeChanged += () => editor.SetRunners(
                RunnerCandidates(editor.TickedProjectIds), editor.SelectedRunnerId);

            // Turns a tool on for every agent and hands over to its settings page.
            void EnableTool(string tool)
            {
                // Falls back to the default grant set when no app-wide list is stored, copying it
                // into a list that can be changed.
                var grants = (settings.EnabledToolGrants ?? ChatToolPolicy.DefaultEnabledWith(toolAssembly.ContributedGrants)).ToList();
                // Adds and saves only when the tool is not yet granted, so repeats do not
                // duplicate it; either way it moves on to the settings page.
                if (!grants.Contains(tool))
                {
                    grants.Add(tool);
                    settings = settings with { EnabledToolGrants = grants, UpdatedUtc = DateTime.UtcNow };
                    work.Track(settingsService.SaveAsync(settings));
                }
                // Closes the editor, then opens settings on the Tools category with the nav
                // selection kept in step.
                closeEditor?.Invoke();
                settingsView.SelectedCategory = ChatSettingsCategory.Tools;
                ShowSettings();
                shell.ShowPage(settingsPage);
                nav.SelectedIndex = NavIndexOf("Settings");
            }

            // Delete and AddTrigger are only attached when existing is not null, which makes
            // existing! hold.
            void Delete()
            {
                dialog.Close();
                ConfirmDeleteAgent(existing!);
            }

            void AddTrigger()
            {
                dialog.Close();
                OpenSchedulePicker(null, existing!.Id);
            }

            // Passed to AttachSave as the after-save callback.
            void Saved(ChatAgentData agent)
            {
                // The default-agent toggle is applied only when the agent has exactly one project;
                // with none or several it is ignored.
                if (agent.ProjectIds.Count == 1)
                {
                    work.Track(agentService.SetDefaultAgentAsync(agent.ProjectIds[0], agent.Id, editor.DefaultAgent.IsOn));
                }
                // Keeps the selection pointing at the saved copy of the agent.
                if (selectedAgent?.Id == agent.Id) { selectedAgent = agent; }
                ReloadChatBench();
                RefreshNavigation();
            }

            editor.EnableAppWideRequested += EnableTool;
            var save = new Ixrito.Button { Text = "Save" };
            // The close lambda reads dialog when it is called, so it reaches the dialog assigned
            // below.
            AgentEditorWiring.AttachSave(editor, save, existing, agentService, work, () => dialog.Close(), Saved);

            // True for a fresh id, and also for an existing agent missing from the loaded list.
            var isNew = !agents.Any(a => a.Id == agentId);
            dialog = shell.ShowDialog(isNew ? "New agent" : "Edit agent", editor);
            dialog.Buttons.Add(save);
            if (existing is not null)
            {
                var delete = new Ixrito.Button { Text = "Delete agent", Variant = ButtonVariant.Outline };
                delete.Clicked += Delete;
                dialog.LeftButtons.Add(delete);
                var trigger = new Ixrito.Button { Text = "Schedule…", Variant = ButtonVariant.Outline };
                trigger.Clicked += AddTrigger;
                dialog.LeftButtons.Add(trigger);
            }
            closeEditor = dialog.Close;
        }

        // ...........................................................
        // The settings dialog
        // ...........................................................

        private void OpenFoldersDialog(ChatPanel pane, ChatSessionData session)
        {
            // Works on a copy; the session is only changed when Save runs.
            var folders = session.Folders.Select(f => new LinkedFolder(f.Path, f.Write)).ToList();
            // Set from the dialog once shown; Pick only runs from a click, after that.
            UiScene scene = null!;
            Ixrito.Dialog dialog = null!;
            var folderStack = new Ixrito.StackPanel();

            void FillFolderRows() => ChatAppComposition.FillFolderRows(folderStack, folders);

            Ixrito.TextBlock Message(string text) => new()
            {
                Text = text,
                FontSize = 12,
            };

            void Pick()
            {
                // With no file dialogs available the result is null and nothing is added.
                var picked = scene.FileDialogs?.PickFolder("Link a folder to this chat (read auto; Write is the toggle)");
                if (picked is null) { return; }

                // New folders are appended read-only; writing is switched on separately.
                folders.Add(new LinkedFolder(picked, false));
                FillFolderRows();
            }

            // Closes, saves the whole list, then refreshes the pane and navigation.
            void Save()
            {
                dialog.Close();
                work.Track(sessionService.SetFoldersAsync(session.Id, folders));
                RefreshPane(pane);
                RefreshNavigation();
            }

            FillFolderRows();

            var header = new Ixrito.Grid
            {
                PaddingBottom = 10,
            };
            // Title fills a star column and the add button sits in a 130-pixel column at row 0,
            // column 1.
            header.Columns.Add(Ixrito.GridLength.Star());
            header.Columns.Add(Ixrito.GridLength.Pixels(130));
            header.Rows.Add(Ixrito.GridLength.Star());
            header.Children.Add(new Ixrito.TextBlock
            {
                Text = "Linked folders",
                FontSize = 19,
                Bold = true,
                VerticalAlignment = Ixrito.Alignment.Center,
            });
            var addButton = new Ixrito.Button
            {
                Glyph = IconGlyph.Folder, Text = "Add folder",
            };
            addButton.Clicked += Pick;
            header.Add(addButton, 0, 1);

            var body = new Ixrito.StackPanel { Spacing = 6, StretchCross = true };
            body.Children.Add(Message(
                "Anything linked here is added to every prompt's instructions, in the order it is listed — " +
                "and the same list on any pane showing this chat."));
            body.Children.Add(folderStack);

            var saveButton = new Ixrito.Button
            {
                Text = "Save to the chat and close",
            };
            saveButton.Clicked += Save;
            body.Children.Add(saveButton);

            dialog = shell.ShowDialog("Linked folders", new ChatFoldersPage
            {
                Header = header,
                FolderContent = body,
            });
            scene = dialog.Scene;
        }

        private void ShowAccountForm(string? selectId)
        {
            var name = settingsView.DisplayName;
            var url = settingsView.BaseUrl;
            var apiKey = settingsView.ApiKey;
            var agentMode = settingsView.AgentMode;
            var tools = settingsView.Tools;
            var inlineImages = settingsView.InlineImages;
            var imageAttach = settingsView.ImageAttach;
            var model = settingsView.DefaultModel;
            // The editor is created on first use and kept in accounts for later calls.
            var accountsEditor = accounts ??= new AccountsEditor(() => settings, sparkUrl);

            void ShowEditor(ProviderAccount account, bool creating = false)
            {
                // The preset spark account gets its name, URL, key and capability controls
                // disabled.
                var presetSpark = account.Id == "spark";
                settingsView.Mode = creating ? ChatAccountEditorMode.Add : ChatAccountEditorMode.Edit;
                settingsView.SelectedProviderId = AccountsEditor.ProviderIdFor(account);

                settingsView.ShowProbe("", false);
                // Make-active starts on only when adding an account.
                settingsView.MakeActive.IsOn = creating;

                settingsView.EditorTitle = account.DisplayName;
                settingsView.SelectedAccountId = account.Id;

                name.Text = account.DisplayName;
                url.Text = account.BaseUrl;
                name.IsEnabled = url.IsEnabled = apiKey.IsEnabled = !presetSpark;
                agentMode.IsEnabled = tools.IsEnabled = inlineImages.IsEnabled = imageAttach.IsEnabled =
                    !presetSpark;
                // The key box always opens blank.
                apiKey.Text = "";

                agentMode.IsChecked = account.Capabilities.AgentMode;
                tools.IsChecked = account.Capabilities.Tools;
                inlineImages.IsChecked = account.Capabilities.InlineImages;
                imageAttach.IsChecked = account.Capabilities.ImageAttach;

                // Seeds the empty model list with the saved default so it can be selected.
                if (model.Items.Count == 0 && settings.DefaultModel.Length > 0) { model.Items.Add(settings.DefaultModel); }

                // IndexOf gives -1 when the default is absent, and Max turns that into 0; with
                // items a and b and default c, a is selected.
                model.SelectedIndex = Math.Max(0, model.Items.IndexOf(settings.DefaultModel));
            }

            void FillListSelecting(string selectId)
            {
                // Rows backed by an account get its glyph and flags; rows without one get the user
                // glyph, show as inactive and can be removed.
                settingsView.Accounts = accountsEditor.Rows().Select(r => r.Account is { } a
                    ? new ChatAccountRow(r.Id, r.DisplayName, r.Detail, GlyphFor(a), r.IsActive, r.CanRemove)
                    : new ChatAccountRow(r.Id, r.DisplayName, r.Detail, Ixrito.IconGlyph.User, false, true)).ToArray();
                // The editor picks the account to show and whether the form is in add mode.
                var (editing, creating) = accountsEditor.Show(selectId);
                ShowEditor(editing, creating);
            }

            // The form opens on the account asked for, else the active one.
            FillListSelecting(selectId ?? settings.ActiveAccountId);
        }
    }
}
