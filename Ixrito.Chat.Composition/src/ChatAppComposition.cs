/*
 * Wires chat panes to settings, the session cache, the session service, dictation and agent
 * tooling. A pane is configured, given its own recorder and then connected. Opening a session
 * swaps in a fresh recorder and reseeds the pane's linked folders from the stored session. Folder
 * lists live in a per-pane dictionary that SeedFolders overwrites and the pane reads through a
 * delegate. Choosing an agent recomposes both panes' system prompts and calls MaintainAgentMount,
 * which either restores the account setup or builds tools and an agent and replaces panel's
 * streamer. Cache reads block synchronously on async calls, with no cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Chat.Agents;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using SkiaSharp;

namespace Ixrito.Chat.Composition
{
    static partial class ChatAppComposition
    {
        private sealed partial class AppWiring
        {
            // Open onto whatever folders were linked to the conversation, so a
            // restart does not silently drop working context.
            internal void SeedFolders(ChatPanel pane)
            {
                // A pane with no session id, or one whose session the cache cannot find, gets an
                // empty list. The entry is always overwritten, so folders from a previously opened
                // session never linger.
                string sid = bench.SessionOf(pane);
                ChatSessionData session = sid == null ? null
                    : cache.LoadSessionAsync(sid, CancellationToken.None).GetAwaiter().GetResult();
                paneFolders[pane] = session == null
                    ? new List<(string, bool)>()
                    : session.Folders.Select(f => (f.Path, f.Write)).ToList();
                // This repeats the id lookup rather than checking the loaded data, so a pane whose
                // id exists but whose session failed to load still reports a saved session.
                pane.HasSavedSession = bench.SessionOf(pane) != null;
            }

            /// <summary>
            /// A ReduceMotion value set in settings wins, and null falls back to the system motion
            /// preference. Only these two properties are touched, so the method can be run again on
            /// an existing pane.
            /// </summary>
            internal void ApplySettings(ChatPanel pane)
            {
                pane.ExpandActivityWhileRunning = settings.ExpandActivityWhileRunning;
                pane.ReduceMotion = settings.ReduceMotion ?? motion.ReduceMotion;
            }

            internal void ConfigurePane(ChatPanel pane)
            {
                pane.ShowDictateButton = settings.ShowDictateButton;
                pane.Working += work.Track;
                DictationWiring.Attach(pane, dictation, () => settings.SendDictationImmediately, work, dispatcher);
                // The delegate reads the dictionary each time it is called, so a later SeedFolders
                // shows up without rewiring. A pane that was never seeded yields an empty array.
                pane.LinkedFolders = () => paneFolders.GetValueOrDefault(pane) ?? Array.Empty<(string, bool)>();
                // Unlinking on a pane with no saved session is ignored. The reseed and agent mount
                // run once the unlink is stored, back on the calling context.
                pane.UnlinkFolderRequested += path =>
                {
                    string sessionId = bench.SessionOf(pane);
                    if (sessionId == null) return;
                    // The handler returns at UnlinkAsync's first await, and the pending task is
                    // handed to work.Track.
                    work.Track(UnlinkAsync());

                    async Task UnlinkAsync()
                    {
                        await sessionService.UnlinkFolderAsync(sessionId, path, CancellationToken.None);
                        // Reseeding reloads the stored session, so the pane shows the folders left
                        // after the unlink. The remount then rebuilds agent tools without the
                        // removed path.
                        SeedFolders(pane);
                        MaintainAgentMount();
                    }
                };
                // Every pane gets a store on the same file path, so staged prompts are shared
                // between panes through that file.
                pane.StagedPrompts = new FileStagedPromptStore(Path.Combine(chatDir, "staged-prompts.json"));
                pane.FontScale = settings.FontScale;
                pane.ReadingWidth = settings.ReadingWidth;
                ApplySettings(pane);
                pane.Mode = InteractionModeOf(settings.DefaultInteractionMode);
                pane.AutoApproveReadOnly = settings.AutoApproveReadOnly;
                pane.RememberApprovals = settings.RememberApprovals;
                pane.Commands.Add(new ChatCommand("folders", "link folders to this chat", () => OpenChatFolders(pane)));
                pane.Commands.Add(new ChatCommand("agents", "select or manage agents", () => ManageAgents(pane)));
                // An empty string in settings means nothing is configured, and the pane keeps its
                // own model or prompt.
                if (settings.DefaultModel.Length > 0) pane.Model = settings.DefaultModel;
                if (settings.SystemPrompt.Length > 0) pane.SystemPrompt = settings.SystemPrompt;
                // The active account is applied last, after mode, approvals and model defaults are
                // in place.
                ApplyAccount(pane, AccountCatalog.Active(settings, sparkUrl));
            }

            // Build one wired pane. Used for the first and, later, the second.
            // The wiring is identical for both, which is the point: a panel that
            // lacks dictation or linked folders because it arrived late would feel
            // like a worse app for no reason the user could see.
            internal ChatPanel BuildPane()
            {
                // Connect is called only after the handlers, commands and recorder are attached.
                ChatPanel created = new ChatPanel();
                ConfigurePane(created);
                RecordSession(created);
                created.Connect();
                return created;
            }

            /// <summary>
            /// A null agentRecord enables every tool group. Each group also needs its own source
            /// (folders, documents, a toolset, a simulator, a retrieval delegate), or it
            /// contributes nothing.
            /// </summary>
            internal AgentTool[] BuildAgentTools(ChatAgentData agentRecord)
            {
                // With no active project, or no id match, project becomes null, and project
                // folders and documents add nothing.
                ChatProjectData project = cache.ListProjectsAsync(CancellationToken.None).GetAwaiter().GetResult()
                    .FirstOrDefault(p => p.Id == bench.ActiveProjectId);

                // Project folders plus what this conversation has linked: the agent
                // writes the project plus whatever the user handed in, the same reach
                // the chat has, rather than project alone while the transcript shows a
                // linked folder changing.
                string sessionId = bench.SessionOf(bench.ActivePane);
                // Linked folders come from the active pane's stored session in the cache, not from
                // the per-pane dictionary.
                IReadOnlyList<LinkedFolder> paneFolders = sessionId == null ? Array.Empty<LinkedFolder>()
                    : cache.LoadSessionAsync(sessionId, CancellationToken.None).GetAwaiter().GetResult()
                        ?.Folders ?? Array.Empty<LinkedFolder>();
                // Duplicates are kept. Project [A write] plus linked [A read] yields [A write, A
                // read], and both pairs go to FolderToolset.
                var folders = (project?.Folders ?? Array.Empty<LinkedFolder>())
                    .Concat(paneFolders).ToList();

                bool agentUsesSolution = agentRecord == null || agentRecord.SolutionTools;
                bool agentUsesFolders = agentRecord == null || agentRecord.FolderTools;
                IReadOnlyList<AgentTool> folderTools = agentUsesFolders && folders.Count > 0
                    ? new FolderToolset(folders.Select(f => (f.Path, f.Write))).Tools
                    : Array.Empty<AgentTool>();
                // Document tools depend on the agent's folder permission too, and need a non-empty
                // document list.
                IReadOnlyList<AgentTool> documentTools = agentUsesFolders && project?.Documents is
                        { Count: > 0 } documents
                    ? new DocumentToolset(documents.Select(d => (d.Name, d.Bytes()))).Tools
                    : Array.Empty<AgentTool>();
                // Solution tools need both the agent's permission and a loaded toolset.
                IReadOnlyList<AgentTool> agentSolution = agentUsesSolution && toolset != null
                    ? toolset.Tools
                    : Array.Empty<AgentTool>();
                (string ExePath, string WorkDir)? sim = agentUsesSolution
                    ? FindSimulator()
                    : null;
                // Simulator tools need a located simulator whose executable SimToolset reports as
                // available. Its Judge hook sends images to ValidateHolisticallyAsync.
                IReadOnlyList<AgentTool> simTools = sim is { } found && SimToolset.Available(found.ExePath)
                    ? new SimToolset(found.ExePath, found.WorkDir) { Judge = ValidateHolisticallyAsync }.Tools
                    : Array.Empty<AgentTool>();
                // The documentation tool exists only when a retrieval delegate is present. Each
                // query blocks until the search completes.
                AgentTool[] groundTools = retrieve is { } groundedRag
                    ? new[]
                    {
                        new AgentTool("search_toolkit_docs",
                            "Searches the Ixrito toolkit documentation (controls, properties, examples, conventions). Read-only.",
                            new Func<string, string>(query =>
                            {
                                RagHit[] hits = groundedRag(query, CancellationToken.None)
                                    .GetAwaiter().GetResult().ToArray();
                                // Each hit becomes its citation line followed by its trimmed text,
                                // with hits separated by a blank line. No hits gives a rephrase
                                // hint, so the agent always gets text back.
                                return hits.Length == 0
                                    ? $"No documentation matched \"{query}\". Rephrase or search a related term."
                                    : string.Join("\n\n", hits.Select(
                                        h => $"{h.Citation}\n{h.Text.Trim()}"));
                            }), null)
                    }
                    : Array.Empty<AgentTool>();
                // The groups are flattened in a fixed order: solution, folder, document,
                // grounding, simulator. The agent record and enabled tool grants go to Assemble
                // with that list.
                return toolAssembly.Assemble(agentRecord, settings.EnabledToolGrants,
                    [.. new[] { agentSolution, folderTools, documentTools, groundTools, simTools }
                        .SelectMany(tools => tools)]);
            }

            /// <summary>
            /// Without a client this returns an empty string. Otherwise it sends one user message
            /// with the prompt and every image labelled PNG, using panel's current model.
            /// </summary>
            internal async Task<string> ValidateHolisticallyAsync(IReadOnlyList<byte[]> images, string prompt, CancellationToken ct)
            {
                string verdict = "";
                if (client == null) return verdict;
                // Text deltas are concatenated in arrival order. "Looks" then " fine" yields
                // "Looks fine".
                await foreach (ChatDelta delta in client.StreamAsync(new ChatRequest(
                    panel.Model,
                    new[] { new ChatMessage(ChatRole.User, prompt,
                        images.Select(b => new ChatImage(b, "image/png")).ToList()) }), ct))
                    verdict += delta.TextDelta;
                return verdict;
            }

            internal void MaintainAgentMount()
            {
                // Unmounting happens when there is neither an agent nor a toolset, when the model
                // is empty, or when no agent endpoint is configured.
                if ((selectedAgent == null && toolset == null) || panel.Model.Length == 0
                    || options.AgentEndpoint is not { } endpoint)
                {
                    // The flag makes the account reapply happen once per unmount. Later calls in
                    // the same state return without doing anything.
                    if (agentMounted)
                    {
                        ApplyAccount(panel, AccountCatalog.Active(settings, sparkUrl));
                        agentMounted = false;
                    }
                    return;
                }

                AgentTool[] tools = BuildAgentTools(selectedAgent);
                // Tools are built first. The agent's model replaces panel's model only when it is
                // non-empty.
                if (selectedAgent?.Model is { Length: > 0 }) panel.Model = selectedAgent.Model;
                ChatProjectData project = ProjectAt(bench.ActiveProjectId);
                // Skill roots come from project folders only, while tools also include the
                // conversation's linked folders.
                var skills = new SkillMount(
                    [.. (project?.Folders ?? Array.Empty<LinkedFolder>()).Select(f => SkillFiles.ProjectRoot(f.Path))],
                    skillsRoot, selectedAgent?.SkillIds ?? Array.Empty<string>());
                string instructions = selectedAgent?.Instructions is { Length: > 0 }
                    ? selectedAgent.Instructions
                    : "You are working on a Ixrito solution through tools. Use them. Be brief.";
                // Retrieval reaches the agent only when grounding is enabled in settings.
                AgentChat agent = AgentChat.Create(endpoint, panel.Model, tools, instructions, skills,
                    settings.GroundingEnabled ? retrieve : null, agentClients);
                var loop = new IterateLoop(
                    async (instruction, ct) =>
                    {
                        // Each loop instruction goes out as a single user message, and the reply
                        // deltas are joined into one string.
                        string text = "";
                        await foreach (ChatDelta delta in agent.StreamAsync(new ChatRequest(
                            panel.Model,
                            new[] { new ChatMessage(ChatRole.User, instruction, null) }), ct))
                            text += delta.TextDelta;
                        return text;
                    },
                    (form, ct) => toolset?.RenderFormAsync(form, ct) ?? Task.FromResult<byte[]>(null),
                    VerifyAsync, 3);
                // Requests pass through workflow routing first, then iterate routing, then the
                // agent's own stream.
                panel.Streamer = MakeStreamer(panel, IterateRouting.Wrap(loop, agent.StreamAsync));
                agentMounted = true;
            }

            /// <summary>
            /// Sub-workflows are streamed through StreamSubWorkflowAsync, bound to the pane given
            /// here. WorkflowChoicesAsync supplies the workflow choices.
            /// </summary>
            internal Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> MakeStreamer(ChatPanel pane, Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> inner) =>
                WorkflowRouting.Wrap(WorkflowChoicesAsync,
                    (workflowId, input, ct) => StreamSubWorkflowAsync(pane, workflowId, input, ct),
                    inner);

            // Each pane runs its own session: its own recorder, its own saved history.
            // A shared recorder would split both panes' turns across one file.
            internal void RecordSession(ChatPanel pane)
            {
                // The new recorder replaces any earlier entry for this pane. Completed messages
                // are routed through RecordMessage with the pane.
                recorders[pane] = new ChatSessionRecorder(cache);
                pane.MessageCompleted += message => RecordMessage(pane, message);
            }

            /// <summary>
            /// Each stored session is projected to its id, title and project id.
            /// </summary>
            internal IReadOnlyList<ChatSessionSummary> ListSessions() =>
                cache.ListSessionsAsync(CancellationToken.None)
                    .GetAwaiter().GetResult()
                    .Select(h => new ChatSessionSummary(h.Id, h.Title, h.ProjectId))
                    .ToList();

            /// <summary>
            /// Search results use the same summary shape as ListSessions.
            /// </summary>
            internal IReadOnlyList<ChatSessionSummary> SearchSessions(string query) =>
                ChatSearch.SearchSessionsAsync(cache, query, CancellationToken.None)
                    .GetAwaiter().GetResult()
                    .Select(h => new ChatSessionSummary(h.Id, h.Title, h.ProjectId))
                    .ToList();

            internal IReadOnlyList<(string, string)> ListProjects() =>
                cache.ListProjectsAsync(CancellationToken.None)
                    .GetAwaiter().GetResult()
                    .Select(p => (p.Id, p.Name))
                    .ToList();

            /// <summary>
            /// A null id returns null without reading the cache. Otherwise all projects are loaded
            /// and the first with a matching id is returned.
            /// </summary>
            internal ChatProjectData ProjectAt(string projectId) =>
                projectId is null
                    ? null
                    : cache.ListProjectsAsync(CancellationToken.None).GetAwaiter().GetResult()
                        .FirstOrDefault(p => p.Id == projectId);

            // The conversation's understanding is the project's memory, the panel's
            // instructions, and — when one is chosen — the agent's own instructions.
            internal string ComposeConversation(string projectId, ChatAgentData agent) =>
                SystemPromptComposition.Compose(
                    settings.SystemPrompt, ProjectAt(projectId)?.Memory, agent?.Instructions);

            /// <summary>
            /// Null clears the agent. Both panes receive the same composed prompt, but only the
            /// active pane takes the agent's model.
            /// </summary>
            internal void SelectAgent(ChatAgentData agent)
            {
                selectedAgent = agent;
                // Selecting an agent later, or choosing None, has to reach the conversation.
                foreach (ChatPanel pane in new[] { bench.First, bench.Second }.OfType<ChatPanel>())
                    pane.SystemPrompt = ComposeConversation(bench.ActiveProjectId, agent);
                if (agent is { Model: { Length: > 0 } }) bench.ActivePane.Model = agent.Model;
                // The remount runs last, so it sees the new selection.
                MaintainAgentMount();
            }

            // A default agent selects itself only when nothing is selected, so
            // changing folders never undoes a choice the person made by hand.
            internal void ApplyProjectDefaults(string projectId)
            {
                // The prompt is composed with whatever agent is already selected, and it is
                // recomposed if a default agent is applied below.
                string composed = ComposeConversation(projectId, selectedAgent);
                foreach (ChatPanel pane in new[] { bench.First, bench.Second }.OfType<ChatPanel>())
                    pane.SystemPrompt = composed;
                // Every recorder, one per pane, is retagged with the new project.
                foreach (ChatSessionRecorder recorder in recorders.Values)
                    recorder.ProjectId = projectId;
                string defaultId = ProjectAt(projectId)?.DefaultAgentId;
                ChatAgentData defaultAgent = defaultId == null ? null
                    : cache.ListAgentsAsync(CancellationToken.None).GetAwaiter().GetResult()
                        .FirstOrDefault(a => a.Id == defaultId);
                // A default agent is applied only if it exists, AgentScope allows it to
                // auto-select, and no agent is currently selected.
                if (defaultAgent != null && AgentScope.MayAutoSelect(defaultAgent) && selectedAgent == null)
                    SelectAgent(defaultAgent);
            }

            /// <summary>
            /// The changed grant is ignored. Any change rebuilds the whole mount.
            /// </summary>
            internal void OnToolGrantsChanged(string changed) => MaintainAgentMount();

            /// <summary>
            /// A session the cache cannot find gives an empty transcript.
            /// </summary>
            internal IReadOnlyList<ChatMessage> LoadTranscript(string id) =>
                cache.LoadSessionAsync(id, CancellationToken.None).GetAwaiter().GetResult()?.ToTranscript()
                    ?? Array.Empty<ChatMessage>();

            /// <summary>
            /// The rename runs in the background, and its task is handed to work.Track.
            /// </summary>
            internal void RenameSession(string id, string title) =>
                work.Track(sessionService.RenameAsync(id, title, CancellationToken.None));

            internal void DeleteSession(string id) =>
                work.Track(sessionService.DeleteAsync(id, CancellationToken.None));

            /// <summary>
            /// A fresh recorder always replaces the pane's old one and is tagged with the active
            /// project. A null id or an unknown session leaves it blank.
            /// </summary>
            internal void OpenSession(ChatPanel pane, string id)
            {
                var recorder = new ChatSessionRecorder(cache) { ProjectId = bench.ActiveProjectId };
                if (id != null)
                {
                    ChatSessionData session = cache.LoadSessionAsync(id, CancellationToken.None).GetAwaiter().GetResult();
                    if (session != null)
                    {
                        recorder.Resume(session);
                        // The stored model replaces the pane's model only when it is non-empty.
                        if (session.Model.Length > 0) pane.Model = session.Model;
                    }
                }
                recorders[pane] = recorder;
                // SeedFolders reads the session id from bench rather than from id.
                SeedFolders(pane);
            }

            internal Task SyncRemoteAsync() => remoteSync.SyncAsync(CancellationToken.None);

            internal void ManageAgents(ChatPanel pane)
            {
                UiScene scene = ((UiElement)pane).Scene;
                // A pane not attached to a scene cannot show a dialog, so nothing happens.
                if (scene == null) return;

                // Only agents that AgentScope offers for the active project are listed.
                var offered = AgentScope.OfferedIn(cache.ListAgentsAsync(CancellationToken.None).GetAwaiter().GetResult(),
                    bench.ActiveProjectId);

                var list = new StackPanel
                {
                    Spacing = 4f,
                    AutoSize = true,
                    StretchCross = true,
                };
                var dialog = new Dialog { Title = "Agents", Content = list, Width = 460f };

                // A leading dot marks the current choice. Here it marks None when no agent is
                // selected.
                var none = new HyperlinkButton { Text = selectedAgent == null ? "● None (plain chat defaults)" : "None (plain chat defaults)",
                    FontSize = 12.5f, Bounds = SKRect.Create(0, 0, 0, 22) };
                none.Clicked += () => { SelectAgent(null); dialog.Close(); };
                list.Children.Add(none);

                foreach (ChatAgentData agent in offered)
                {
                    bool active = selectedAgent?.Id == agent.Id;
                    // A selected agent "Builder" with model "m1" and only solution tools shows as
                    // "● Builder · m1 · solution".
                    var entry = new HyperlinkButton
                    {
                        Text = (active ? "● " : "") + agent.Name
                            + (agent.Model.Length > 0 ? " · " + agent.Model : "")
                            + (agent.SolutionTools ? " · solution" : "")
                            + (agent.FolderTools ? " · folders" : ""),
                        FontSize = 12.5f,
                        Bounds = SKRect.Create(0, 0, 0, 22),
                    };
                    ChatAgentData picked = agent;
                    // Picking an entry selects that agent and closes the dialog, so the remount
                    // happens before the dialog is gone.
                    entry.Clicked += () => { SelectAgent(picked); dialog.Close(); };
                    list.Children.Add(entry);
                }

                var manage = new Button { Text = "Manage agents…", Variant = ButtonVariant.Secondary };
                // The manager receives this dialog.
                manage.Clicked += () => OpenAgentManager(dialog);
                dialog.Buttons.Add(manage);
                scene.ShowDialog(dialog, null);
            }
        }
    }
}
