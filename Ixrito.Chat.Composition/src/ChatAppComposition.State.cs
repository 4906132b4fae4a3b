using Ixrito.Application;
using Ixrito.Chat.Agents;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using Ixrito.Workflows;

namespace Ixrito.Chat.Composition;

internal static partial class ChatAppComposition
{
    /// <summary>
    /// The one wiring of a running chat: what it was built from, the pages it drives, and the
    /// state the pages share (the chosen agent, the open workflow, each pane's recorder). Its
    /// parts are spread over the ChatAppComposition files by concern.
    /// </summary>
    private sealed partial class AppWiring : IAsyncDisposable
    {
        // What the chat was built from.
        internal ChatAppOptions options = null!;
        internal IServiceProvider services = null!;
        internal string chatDir = "";
        internal string sparkUrl = "";
        internal string skillsRoot = "";
        internal IChatStore cache = null!;
        internal ISparkSync remote = null!;
        internal ChatRemoteSync remoteSync = null!;
        internal IChatRemote? chatRemote;
        internal ChatSettingsData settings = new();
        internal SettingsService settingsService = null!;
        internal SessionService sessionService = null!;
        internal AgentService agentService = null!;
        internal ProjectService projectService = null!;
        internal RunService runService = null!;
        internal RunnerRegistry runnerRegistry = null!;
        internal ScheduleService scheduleService = null!;
        internal SettingsMaintenanceService maintenance = null!;
        internal WorkflowService workflowService = null!;
        internal HomeService homeService = null!;
        internal IModelClientFactory clients = null!;
        internal IApiKeyStore? apiKeys;
        internal AgentToolAssembly toolAssembly = null!;
        internal IAgentChatClientFactory? agentClients;
        internal IMotionPreference motion = null!;
        internal DictationService dictation = null!;
        internal FrameDispatcher dispatcher = null!;
        internal PendingWork work = null!;
        internal Func<string, CancellationToken, Task<IReadOnlyList<RagHit>>>? retrieve;

        // The pages.
        internal ChatAppShell shell = null!;
        internal ChatWorkbench bench = null!;
        internal NavigationView nav = null!;
        internal ChatSettingsPage settingsView = null!;
        internal UiElement settingsPage = null!;
        internal ChatAgentsPage agentsView = null!;
        internal UiElement agentsPage = null!;
        internal UiElement projectsPage = null!;
        internal StackPanel projectRows = null!;
        internal HomeWiring homeWiring = null!;

        // What the pages share.
        /// <summary>The pane the agent mounts on: the one the user is working in.</summary>
        internal ChatPanel panel => bench.ActivePane;
        /// <summary>The active account's client, for the one-shot asks (a design verdict, a holistic check).</summary>
        internal IModelClient? client;
        /// <summary>The solution's tools over MCP; null while no solution is open.</summary>
        internal SolutionToolset? toolset;
        internal ChatAgentData? selectedAgent;
        internal bool agentMounted;
        internal readonly Dictionary<ChatPanel, ChatSessionRecorder> recorders = new();
        internal readonly Dictionary<ChatPanel, IReadOnlyList<(string, bool)>> paneFolders = new();
        internal IWorkflowAgentFactory workflowAgents = NoWorkflowAgents.Instance;
        /// <summary>The agents and projects as last read, for the editors that list them.</summary>
        internal IReadOnlyList<ChatAgentData> agents = Array.Empty<ChatAgentData>();
        internal IReadOnlyList<ChatProjectData> chatProjects = Array.Empty<ChatProjectData>();
        internal WorkflowHistory workflowHistory = new();
        internal WorkflowDocument? openWorkflowDocument;
        internal string? openWorkflowId;
        internal CancellationTokenSource? workflowRun;
        internal readonly CancellationTokenSource stopping = new();

        // The settings page's current handlers, rebound on every rebuild of the page.
        internal Action<string>? onSelectAccount;
        internal Action? onAddAccount;
        internal Action<string>? onRemoveAccount;
        internal Action? onSaveSettings;
        internal Action? onAppearanceChanged;

        /// <summary>Joins the pages to the services, once.</summary>
        internal void Compose()
        {
            bench = shell.Bench;
            nav = shell.Nav;
            settingsView = shell.Settings;
            settingsPage = shell.SettingsPage;
            agentsView = shell.Agents;
            agentsPage = shell.AgentsPage;
            projectsPage = shell.ProjectsPage;
            projectRows = shell.ProjectRows;
            ReloadChatBench();

            workflowAgents = new WorkflowAgentFactory(
                options.AgentEndpoint!,
                id => agents.FirstOrDefault(a => a.Id == id),
                BuildAgentTools,
                () => panel.Model,
                agentClients);

            // Chats: both panes wired alike, the first one the workbench made and any second.
            bench.PanelFactory = () => Attachable(BuildPane());
            ConfigurePane(bench.First);
            RecordSession(bench.First);
            Attachable(bench.First).Connect();
            bench.SessionLister = ListSessions;
            bench.SessionLoader = id => LoadTranscript(id);
            bench.SessionRenamer = RenameSession;
            bench.SessionDeleter = DeleteSession;
            bench.SessionSearcher = SearchSessions;
            bench.ProjectLister = ListProjects;
            bench.PaneSessionChanged += (pane, id) =>
            {
                OpenSession(pane, id);
                pane.Title = id is null ? "" : ListSessions().FirstOrDefault(s => s.Id == id)?.Title ?? "";
                MaintainAgentMount();
            };
            bench.ProjectChanged += ApplyProjectDefaults;
            bench.ProjectEditRequested += EditProject;

            // The rail.
            nav.ItemInvoked += Navigate;

            // Home.
            homeWiring = new HomeWiring(shell, homeService, runService, cache, work, dispatcher, () => settings,
                settings.LastOpenedAt,
                new HomeRoutes(ShowChats, FocusChatList, ShowRuns, ShowProjects, ShowAgents, ShowSettingsCategory,
                    id => OpenPersonaEditor(id), SelectAgent, ForgetRemote));
            homeWiring.Attach();
            DictationWiring.Attach(shell.Home, dictation, SendDictationImmediately, work, dispatcher);
            shell.Home.ShowDictateButton = settings.ShowDictateButton;

            // Agents.
            agentsView.NewAgentRequested += NewAgent;
            agentsView.AgentSelected += AgentSelected;
            agentsView.AgentActionRequested += OnAgentAction;
            agentsView.ProjectAssignmentChanged += SetAgentProject;

            // Runs.
            shell.Runs.StopRequested += StopRun;
            shell.Runs.RetryRequested += Rerun;
            shell.Runs.ScheduleRequested += () => OpenSchedulePicker(initial: null, defaultAgentId: null);
            shell.Runs.OpenSessionRequested += OpenRunSession;

            // Workflows.
            var workflows = shell.Workflows;
            workflows.WorkflowOpenRequested += id => OpenWorkflow(id, null);
            workflows.NewWorkflowRequested += NewWorkflow;
            workflows.RowActionRequested += WorkflowRowAction;
            workflows.Edited += WorkflowEdited;
            workflows.WorkflowEdited += WorkflowSummaryChanged;
            workflows.SaveWorkflowRequested += SaveWorkflow;
            workflows.RunRequested += RunWorkflow;
            workflows.RunStopRequested += () => workflowRun?.Cancel();
            workflows.EventsPane.CopyRequested += CopyText;
            workflows.RunPane.JsonValidator = ValidateRunJson;
            // The inspector's pickers offer what a run can reach: the enabled agents, the tools a
            // workflow step mounts, and the other stored workflows.
            workflows.Inspector.AgentOptions = () => [.. agents.Where(a => a.Enabled).Select(a => new WorkflowReferenceOption(a.Id, a.Name))];
            workflows.Inspector.ToolOptions = () => [.. KnowledgeTools(null).Select(t => new WorkflowReferenceOption(t.Name, t.Name))];
            workflows.Inspector.WorkflowOptions = () => [.. workflowService.ListAsync(CancellationToken.None).GetAwaiter().GetResult()
                .Where(w => w.Id != openWorkflowId).Select(w => new WorkflowReferenceOption(w.Id, w.Name))];
            workflows.NothingOpen = true;
            RefreshWorkflowLibrary();

            // Settings.
            settingsView.SetContributedGrants(toolAssembly.ContributedGrants);
            settingsView.Skills.NewSkillRequested += NewSkill;
            settingsView.Skills.OpenRequested += OpenSkill;
            settingsView.Skills.SaveRequested += SaveSkill;
            settingsView.Skills.DeleteRequested += DeleteSkill;

            ApplyAppearance();
            RefreshConnectionChrome();
            MaintainAgentMount();

            // This opening is the next "since you were away" mark.
            settings = settings with { LastOpenedAt = DateTime.UtcNow };
            work.Track(settingsService.SaveAsync(settings));
            work.Track(SchedulerLoopAsync(stopping.Token));
        }

        /// <summary>Re-reads what the chat shows from the store — a module re-entry.</summary>
        internal void Reload()
        {
            settings = cache.LoadSettingsAsync().GetAwaiter().GetResult() ?? settings;
            ReloadChatBench();
            bench.RequestRefresh();
            RefreshAgents();
            RefreshProjects();
            RefreshRuns();
            RefreshWorkflowLibrary();
            homeWiring.Refresh();
            RefreshConnectionChrome();
        }

        /// <summary>Stops the scheduler loop and closes the solution's tools.</summary>
        public async ValueTask DisposeAsync()
        {
            stopping.Cancel();
            if (toolset is { } open) await open.DisposeAsync().ConfigureAwait(false);
            client?.Dispose();
        }

        /// <summary>
        /// The scheduler loop: every tick the schedules say which runs are due (and record the
        /// ones a missed window skips); the Runs page follows when it shows.
        /// </summary>
        private async Task SchedulerLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await runnerRegistry.RefreshAsync(ct).ConfigureAwait(false);
                    var started = await scheduleService.TickAsync(ct).ConfigureAwait(false);
                    if (started > 0)
                        dispatcher.Post(_ =>
                        {
                            if (shell.CurrentPage == shell.RunsPage) RefreshRuns();
                        }, null);
                    await Task.Delay(ScheduleTick, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception e)
                {
                    // One failed tick is reported and the loop goes on; the next tick tries again.
                    Console.Error.WriteLine("chat scheduler: " + e.Message);
                    await Task.Delay(ScheduleTick, ct).ConfigureAwait(false);
                }
            }
        }
    }
}
