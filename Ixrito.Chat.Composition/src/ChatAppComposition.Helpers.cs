using System.Diagnostics;
using Ixrito.Chat.Agents;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using SkiaSharp;

namespace Ixrito.Chat.Composition;

internal static partial class ChatAppComposition
{
    /// <summary>The model a workflow falls back to when the pane names none.</summary>
    private const string LocalFallbackModel = "";

    /// <summary>Makes <paramref name="button"/> close <paramref name="dialog"/>, and returns it.</summary>
    private static Button Dismiss(Dialog dialog, Button button)
    {
        button.Clicked += dialog.Close;
        return button;
    }

    /// <summary>
    /// One line per linked folder in <paramref name="stack"/>: its name, Read (always), the Write
    /// switch and Remove. The switch and Remove edit <paramref name="folders"/> in place.
    /// </summary>
    private static void FillFolderRows(StackPanel stack, List<LinkedFolder> folders)
    {
        stack.Children.Clear();
        if (folders.Count == 0)
            stack.Children.Add(new TextBlock { Text = "No folders linked. Link one to let the agent read it.", FontSize = 12f, Bounds = SKRect.Create(0, 0, 0, 20) });
        foreach (var folder in folders.ToList())
        {
            var line = new StackPanel { Orientation = Ixrito.Orientation.Horizontal, Spacing = 8f, Bounds = SKRect.Create(0, 0, 0, 30) };
            line.Children.Add(new TextBlock { Text = LinkedFolder.DisplayName(folder.Path), FontSize = 12.5f, Tooltip = folder.Path, Bounds = SKRect.Create(0, 0, 260, 20) });
            line.Children.Add(new TextBlock { Text = "Read", FontSize = 11.5f, Bounds = SKRect.Create(0, 0, 40, 20) });
            var write = new ToggleSwitch { IsOn = folder.Write, Text = "Write", FontSize = 11.5f, Bounds = SKRect.Create(0, 0, 90, 22) };
            write.Toggled += on =>
            {
                // Found by path: an earlier toggle replaced the record in the list.
                var index = folders.FindIndex(f => f.Path == folder.Path);
                if (index >= 0) folders[index] = folders[index] with { Write = on };
            };
            line.Children.Add(write);
            var remove = new Button { Text = "Remove", Variant = ButtonVariant.Ghost, Bounds = SKRect.Create(0, 0, 76, 26) };
            remove.Clicked += () =>
            {
                folders.RemoveAll(f => f.Path == folder.Path);
                FillFolderRows(stack, folders);
            };
            line.Children.Add(remove);
            stack.Children.Add(line);
        }
    }

    /// <summary>Selects <paramref name="model"/> in the picker, adding it when the list does not have it; empty selects nothing.</summary>
    private static void SelectModel(ComboBox picker, string model)
    {
        if (model.Length == 0) { picker.SelectedIndex = -1; return; }
        if (!picker.Items.Contains(model)) picker.Items.Add(model);
        picker.SelectedIndex = picker.Items.IndexOf(model);
    }

    private sealed partial class AppWiring
    {
        // ---- panes ---------------------------------------------------------------------------

        /// <summary>Lets the pane's Add button pick a file for its next message.</summary>
        internal ChatPanel Attachable(ChatPanel pane)
        {
            pane.AttachRequested += () =>
            {
                if (AttachmentPicker.Pick(pane.Scene?.FileDialogs) is { } picked)
                    AttachmentPicker.DeliverTo(pane, picked);
            };
            return pane;
        }

        /// <summary>
        /// Plain chat on <paramref name="account"/>: the pane streams through the account's client
        /// (grounded in the documents when grounding is on, workflows routed first) and lists the
        /// models it serves.
        /// </summary>
        internal void ApplyAccount(ChatPanel pane, ProviderAccount account)
        {
            var key = account.RequiresApiKey ? apiKeys?.Load(account.Id) ?? "" : "";
            var created = clients.Create(account, key);
            client = created;
            Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> inner = created.StreamAsync;
            if (settings.GroundingEnabled && retrieve is { } grounded) inner = RagGrounding.Wrap(grounded, inner);
            pane.Streamer = MakeStreamer(pane, inner);
            pane.ModelSource = created.ListModelsAsync;
        }

        /// <summary>Stores the conversation each time a message joins it; the pane's first stored message names its session.</summary>
        internal void RecordMessage(ChatPanel pane, ChatMessage message)
        {
            if (!recorders.TryGetValue(pane, out var recorder)) return;
            recorder.AgentId = selectedAgent?.Id;
            var model = pane.Model;
            var transcript = pane.Transcript.ToList();
            // Saves of one pane run one after another, so its first two never make two sessions.
            var previous = recordings.GetValueOrDefault(pane) ?? Task.CompletedTask;
            var recording = RecordAfterAsync(previous, pane, recorder, model, transcript);
            recordings[pane] = recording;
            work.Track(recording);
        }

        private readonly Dictionary<ChatPanel, Task> recordings = new();

        private async Task RecordAfterAsync(Task previous, ChatPanel pane, ChatSessionRecorder recorder,
            string model, IReadOnlyList<ChatMessage> transcript)
        {
            try { await previous.ConfigureAwait(false); }
            catch (Exception) { /* the earlier save reported its own failure */ }
            await recorder.RecordAsync(model, transcript, CancellationToken.None).ConfigureAwait(false);
            if (recorder.SessionId is not { } id) return;
            dispatcher.Post(_ =>
            {
                if (bench.SessionOf(pane) != id) bench.AdoptSession(pane, id);
                else bench.RequestRefresh();
            }, null);
            // The stored message reaches the remote mirror too, as every other chat write does.
            await SyncRemoteAsync().ConfigureAwait(false);
        }

        internal static ChatInteractionMode InteractionModeOf(string? mode) => mode?.Trim().ToLowerInvariant() switch
        {
            "auto" or "guided" => ChatInteractionMode.Auto,
            "plan" or "planning" => ChatInteractionMode.Plan,
            _ => ChatInteractionMode.Manual,
        };

        internal void ApplyMessageSpacing(ChatPanel pane) =>
            pane.Density = pane.Density with { MessageSpacing = settings.MessageSpacing };

        /// <summary>The appearance settings on every open pane, and the theme when it names one.</summary>
        internal void ApplyAppearance()
        {
            if (settings.Theme == "light") Theme.Current = ThemeData.Light();
            else if (settings.Theme == "dark" && Theme.Current.Color.AppBackground != ThemeData.Dark().Color.AppBackground)
                Theme.Current = ThemeData.Dark();
            ApplyPaneAppearance();
        }

        internal void ApplyPaneAppearance()
        {
            foreach (var pane in new[] { bench.First, bench.Second }.OfType<ChatPanel>())
            {
                pane.FontScale = settings.FontScale;
                pane.ReadingWidth = settings.ReadingWidth;
                pane.Density = new ChatDensity(settings.LineHeight, settings.ParagraphSpacing, settings.ListItemSpacing, settings.MessageSpacing);
            }
        }

        /// <summary>The home page's endpoint line follows the active account.</summary>
        internal void RefreshConnectionChrome() =>
            shell.Home.EndpointLabel = HomeService.EndpointLabel(settings);

        internal string? BackupConnectionString() => chatRemote?.ConnectionString();

        /// <summary>Drops the remote identity, so the sync stops reconnecting to it.</summary>
        internal void ForgetRemote() => remoteSync.Forget();

        internal void FocusChatList() => bench.FocusSidebar();

        internal void OpenAgentManager(Dialog dialog)
        {
            dialog.Close();
            ShowAgents();
        }

        // ---- agents and what lists them -------------------------------------------------------

        /// <summary>Re-reads the agents and projects the editors list, and the chat list.</summary>
        internal void ReloadChatBench()
        {
            agents = cache.ListAgentsAsync().GetAwaiter().GetResult();
            chatProjects = cache.ListProjectsAsync().GetAwaiter().GetResult();
            bench?.RequestRefresh();
        }

        /// <summary>The pages that list agents follow a change to them.</summary>
        internal void RefreshNavigation()
        {
            RefreshAgents();
            RefreshPicker();
            if (shell.CurrentPage == shell.HomePage) homeWiring.Refresh();
        }

        internal void RefreshBrowser()
        {
            ReloadChatBench();
            RefreshPicker();
        }

        /// <summary>The chosen agent follows its stored record; one deleted or switched off is unchosen.</summary>
        internal void RefreshPicker()
        {
            if (selectedAgent is not { } chosen) return;
            var fresh = cache.ListAgentsAsync().GetAwaiter().GetResult().FirstOrDefault(a => a.Id == chosen.Id);
            if (fresh is null || !fresh.Enabled) SelectAgent(null);
            else selectedAgent = fresh;
        }

        internal void RefreshLists()
        {
            ReloadChatBench();
            RefreshPicker();
        }

        internal void RefreshPane(ChatPanel pane) => SeedFolders(pane);

        /// <summary>The page the user is on.</summary>
        internal UiElement? Orientation => shell.CurrentPage;

        /// <summary>The rail entry of <paramref name="page"/>; -1 for a page the rail does not name.</summary>
        internal int OrientationIndex(UiElement? page) =>
            page == bench ? NavIndexOf("Chats")
            : page == shell.HomePage ? NavIndexOf("Home")
            : page == projectsPage ? NavIndexOf("Projects")
            : page == agentsPage ? NavIndexOf("Agents")
            : page == shell.WorkflowsPage ? NavIndexOf("Workflows")
            : page == shell.RunsPage ? NavIndexOf("Runs")
            : page == settingsPage ? NavIndexOf("Settings")
            : -1;

        /// <summary>Starts a new chat with <paramref name="agent"/>, sending <paramref name="prompt"/> when one is given.</summary>
        internal void RunAgent(ChatAgentData agent, string? prompt)
        {
            bench.NewChat();
            SelectAgent(agent);
            ShowChats();
            if (!string.IsNullOrWhiteSpace(prompt)) bench.ActivePane.Send(prompt);
        }

        /// <summary>Tools for a workflow step's agent (none: every family the chat offers).</summary>
        internal IReadOnlyList<AgentTool> KnowledgeTools(ChatAgentData? agent) => BuildAgentTools(agent);

        /// <summary>The simulator beside the chat, when one is installed: <c>ixritosim</c> on the PATH, run in the chat's sim folder.</summary>
        internal (string ExePath, string WorkDir)? FindSimulator()
        {
            var names = OperatingSystem.IsWindows() ? new[] { "ixritosim.exe" } : new[] { "ixritosim" };
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                foreach (var name in names)
                {
                    if (dir.Length == 0) continue;
                    var candidate = Path.Combine(dir, name);
                    if (File.Exists(candidate)) return (candidate, Path.Combine(chatDir, "sim"));
                }
            return null;
        }

        // ---- runs and schedules --------------------------------------------------------------

        /// <summary>Starts a new attempt of a run now, and shows the Runs page's answer.</summary>
        internal async Task RerunAsync(string runId)
        {
            var result = await scheduleService.RetryAsync(runId, CancellationToken.None).ConfigureAwait(false);
            dispatcher.Post(_ =>
            {
                if (result.Refusal is { } refusal) shell.Runs.Frame.ShowSubhead(refusal);
                RefreshRuns();
            }, null);
        }

        /// <summary>The schedule dialog: a new schedule (optionally for one agent) or an existing one.</summary>
        internal void OpenSchedulePicker(ChatScheduleData? initial, string? defaultAgentId)
        {
            var scene = shell.Scene;
            if (scene is null) return;
            var editor = new ChatScheduleEditor();
            editor.ShowAgents(cache.ListAgentsAsync().GetAwaiter().GetResult()
                .Select(a => new ChatScheduleAgentOption(a.Id, a.Name)).ToList());
            // The first project option carries a null id, letting a schedule run without a project.
            editor.ShowProjects(new[] { new ChatScheduleProjectOption(null, "No project — standalone run") }
                .Concat(cache.ListProjectsAsync().GetAwaiter().GetResult().Select(p => new ChatScheduleProjectOption(p.Id, p.Name)))
                .ToList());
            editor.ShowRunners(cache.ListRunnersAsync().GetAwaiter().GetResult()
                .Select(r => new ChatAgentRunnerOption(r.Id, r.DisplayName, r.BaseUrl, "")).ToList());
            if (initial is not null)
            {
                editor.Name.Text = initial.Name;
                editor.Prompt.Text = initial.Prompt;
                var agentIndex = editor.AgentOptions.ToList().FindIndex(a => a.Id == initial.AgentId);
                if (agentIndex >= 0) editor.Agent.SelectedIndex = agentIndex;
                editor.Show(initial.Cadence, initial.TimeOfDay, initial.Mode, initial.ProjectId, initial.RunnerId);
            }
            else if (defaultAgentId is not null)
            {
                var index = editor.AgentOptions.ToList().FindIndex(a => a.Id == defaultAgentId);
                if (index >= 0) editor.Agent.SelectedIndex = index;
            }
            var dialog = new Dialog
            {
                Title = initial is null ? "Schedule a run" : "Schedule · " + initial.Name,
                TitleGlyph = IconGlyph.Calendar,
                Content = editor,
                Width = 640f,
            };
            var cancel = Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
            var save = new Button { Text = "Save" };
            ScheduleDialogWiring.AttachSave(editor, save, initial, scheduleService, work, dialog.Close, _ => RefreshRuns());
            dialog.Buttons.Add(cancel);
            dialog.Buttons.Add(save);
            scene.ShowDialog(dialog);
        }

        // ---- settings ------------------------------------------------------------------------

        /// <summary>The accounts form as a provider preset fills it.</summary>
        internal sealed record ProviderForm(string DisplayName, string BaseUrl, string ApiKey, bool AgentMode,
            int ToolsIndex, bool ImageInline, int ImageAttachIndex, string? DefaultModel);

        /// <summary>The form for a provider preset; null for a key no preset has.</summary>
        internal static ProviderForm? ApplyProviderPreset(string key, IReadOnlyList<ProviderAccount> accounts, string sparkUrl)
        {
            if (key is not ("ollama" or "lmstudio" or "openai" or "custom")) return null;
            var (baseUrl, capabilities) = AccountsEditor.PresetSeed(key);
            var name = key switch
            {
                "ollama" => "Ollama",
                "lmstudio" => "LM Studio",
                "openai" => "OpenAI-compatible",
                _ => "Custom",
            };
            // A second account of one preset is told apart by its number.
            var taken = accounts.Count(a => a.DisplayName == name || a.DisplayName.StartsWith(name + " ", StringComparison.Ordinal));
            return new ProviderForm(taken == 0 ? name : $"{name} {taken + 1}", baseUrl, "", capabilities.AgentMode,
                capabilities.Tools ? 1 : 0, capabilities.InlineImages, capabilities.ImageAttach ? 1 : 0, null);
        }

        /// <summary>Probes what the form names, without saving it, and shows the answer on the form.</summary>
        internal async Task TestProviderAsync(ChatProviderProfile profile, Action<string> report)
        {
            if (profile.BaseUrl is null)
            {
                dispatcher.Post(_ => settingsView.ShowProbe("· no URL to test", false), null);
                return;
            }
            var probe = services.GetService(typeof(IModelProbe)) as IModelProbe ?? new ClientModelProbe(clients);
            string line;
            bool reachable;
            try
            {
                var models = await probe.ListModelsAsync(settingsView.SelectedAccountId ?? "probe", profile.BaseUrl.ToString().TrimEnd('/'),
                    profile.ApiKey ?? "", CancellationToken.None).ConfigureAwait(false);
                reachable = true;
                line = models.Count == 0 ? "· reachable, no models listed" : $"· reachable · {models.Count} models: {string.Join(", ", models.Take(4))}";
            }
            catch (Exception e)
            {
                reachable = false;
                line = "· not reachable — " + e.Message;
            }
            dispatcher.Post(_ =>
            {
                settingsView.ShowProbe(line, reachable);
                report(line);
            }, null);
        }

        /// <summary>Saves the accounts form: the account edited (or added), its key, and whether it is the active one.</summary>
        internal void SaveConnectionSettings()
        {
            var editor = accounts ??= new AccountsEditor(() => settings, sparkUrl);
            var form = new ProviderAccount(settingsView.SelectedAccountId ?? editor.EditingId,
                settingsView.DisplayName.Text.Trim(),
                settingsView.BaseUrl.Text.Trim(),
                new ProviderCapabilities(
                    AgentMode: settingsView.AgentMode.IsChecked,
                    Tools: settingsView.Tools.IsChecked,
                    InlineImages: settingsView.InlineImages.IsChecked,
                    ImageAttach: settingsView.ImageAttach.IsChecked),
                RequiresApiKey: settingsView.ApiKey.Text.Length > 0);
            var saved = editor.Save(form, settingsView.ApiKey.Text, settingsView.MakeActive.IsOn);
            if (saved.KeyToSave is { } key) apiKeys?.Save(key.AccountId, key.ApiKey);
            var model = settingsView.DefaultModel.SelectedIndex >= 0 && settingsView.DefaultModel.SelectedIndex < settingsView.DefaultModel.Items.Count
                ? settingsView.DefaultModel.Items[settingsView.DefaultModel.SelectedIndex]
                : settings.DefaultModel;
            settings = settings with
            {
                Accounts = saved.Accounts,
                ActiveAccountId = saved.ActiveAccountId ?? settings.ActiveAccountId,
                DefaultModel = model,
                SystemPrompt = settingsView.SystemPrompt.Text,
                UpdatedUtc = DateTime.UtcNow,
            };
            work.Track(settingsService.SaveAsync(settings));
            // The panes move to the account that is now active.
            foreach (var pane in new[] { bench.First, bench.Second }.OfType<ChatPanel>())
            {
                ApplyAccount(pane, AccountCatalog.Active(settings, sparkUrl));
                pane.Connect();
            }
            agentMounted = false;
            MaintainAgentMount();
            RefreshConnectionChrome();
            RefreshAccounts(editor);
        }

        /// <summary>The accounts form's editing session, shared by the list and the form.</summary>
        internal AccountsEditor? accounts;

        /// <summary>Abandons the form's edits: the page is read again from the settings.</summary>
        internal void CancelSettingsEdit()
        {
            accounts?.Cancel();
            RefreshSettings();
        }

        internal static IconGlyph GlyphFor(ProviderAccount account) => AccountsEditor.ProviderIdFor(account) switch
        {
            "ollama" => IconGlyph.Robot2_Outline,
            "lmstudio" => IconGlyph.Cloud_Outline,
            "openai" => IconGlyph.Globe_2_Outline,
            "spark" => IconGlyph.Sparkle,
            _ => IconGlyph.Settings_Gear_2_Outline,
        };

        /// <summary>The accounts list as the editing session has it, with its row selected.</summary>
        internal void RefreshAccounts(AccountsEditor editor)
        {
            settingsView.Accounts = editor.Rows().Select(r => r.Account is { } a
                ? new ChatAccountRow(r.Id, r.DisplayName, r.Detail, GlyphFor(a), r.IsActive, r.CanRemove)
                : new ChatAccountRow(r.Id, r.DisplayName, r.Detail, IconGlyph.User, false, true)).ToArray();
            settingsView.SelectedAccountId = editor.EditingId;
            settingsView.Mode = editor.IsCreating ? ChatAccountEditorMode.Create : ChatAccountEditorMode.Edit;
        }

        internal void LoadSettingsView()
        {
            RefreshSettings();
            RefreshSkills();
        }

        /// <summary>Opens a folder in the system's file browser.</summary>
        internal void RevealData(string folder) => OpenUrl(folder);

        /// <summary>Hands a link or a path to the system.</summary>
        internal void OpenUrl(string target)
        {
            if (services.GetService(typeof(IExternalLauncher)) is IExternalLauncher launcher)
            {
                launcher.Open(target);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Console.Error.WriteLine($"chat: could not open {target}: {e.Message}");
            }
        }
    }
}
