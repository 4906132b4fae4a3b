/*
 * Wires the agent persona actions, each conversation's linked folders and the settings page to the
 * agent catalog, session cache and settings services. Deleting, toggling and duplicating an agent
 * go to agentService, and the list views are refreshed afterwards. The persona editor dialog is
 * filled from synchronous cache reads, and AgentEditorWiring handles its save. All settings edits
 * replace the shared `settings` field with a new value, save it through work.Track without
 * awaiting, and push the new values to the open chat panes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrito;
using Ixrito.Chat.Agents;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace Ixrito.Chat.Composition;

internal static partial class ChatAppComposition
{
	/// <summary>
	/// Agent actions and settings: the editor's data intents wired to the agent
	/// catalog service, linked folders per conversation, and the settings view
	/// with its editing handlers and persistence.
	/// </summary>
	private sealed partial class AppWiring
	{
		/// <summary>
		/// Delete a persona — with its consequences spelled out rather than discovered
		/// afterwards.
		/// </summary>
		internal void DeleteAgent(ChatAgentData agent, Action? afterDelete = null)
		{
			// Without a scene there is nowhere to show the confirmation, so nothing is deleted.
			var scene = shell.Scene;
			if (scene == null) return;
			// Sessions and projects are read synchronously so the prompt can list what the
			// deletion affects before anything happens.
			var sessions = cache.ListSessionsAsync().GetAwaiter().GetResult();
			var projects = cache.ListProjectsAsync().GetAwaiter().GetResult();
			var facts = AgentDeleteConsequences.For(agent, sessions, projects);
			// The body is the lead, a blank line, then each consequence as "· " plus the text,
			// separated by blank lines; e.g. lines ["A","B"] give "Lead\n\n· A\n\n· B".
			MessageBox.Show(scene, "Delete " + agent.Name + "?",
				facts.Lead + "\n\n" + string.Join("\n\n", facts.Lines.Select(l => "· " + l)),
				index =>
				{
					// Index 1 is "Delete" in the button array below; Cancel (0) or any other index
					// leaves the agent untouched.
					if (index != 1) return;
					// The deletion is tracked rather than awaited, so afterDelete and the
					// refreshes run straight away.
					work.Track(agentService.DeleteAsync(agent.Id));
					afterDelete?.Invoke();
					RefreshNavigation();
					// Navigation is put back on the entry for the current Orientation once the
					// list has been rebuilt.
					nav.SelectedIndex = OrientationIndex(Orientation);
					RefreshPicker();
				},
				new[] { "Cancel", "Delete" });
		}

		/// <summary>
		/// Turn an agent off or on.
		/// </summary>
		internal async Task ToggleAgentAsync(ChatAgentData agent)
		{
			// The new state is the inverse of agent.Enabled on the object passed in.
			await agentService.SetEnabledAsync(agent.Id, !agent.Enabled);
			// The refreshes are posted through the dispatcher, so they run on its context and not
			// on whatever thread the await resumed on.
			dispatcher.Post(_ =>
			{
				RefreshBrowser();
				RefreshAgents();
			}, null);
		}

		/// <summary>
		/// Duplicate as a fresh row, named apart from the existing agents.
		/// </summary>
		internal void DuplicateAgent(ChatAgentData agent)
		{
			// The current names are passed so DuplicateAsync can choose a name that clashes with
			// none of them.
			var existing = cache.ListAgentsAsync().GetAwaiter().GetResult();
			work.Track(agentService.DuplicateAsync(
				agent, existing.Select(a => a.Name), toolAssembly.ContributedGrants));
			// The browser refresh runs immediately; it does not wait for the tracked duplication
			// to finish.
			RefreshBrowser();
		}

		/// <summary>
		/// The persona editor. The editor raises data intents (with the app-wide
		/// enable consequence sentence) and this wires them to the agent catalog service.
		/// </summary>
		internal void OpenPersonaEditor(string? agentId)
		{
			var scene = shell.Scene;
			if (scene == null) return;
			// A null id opens a blank editor for a new agent; an id that matches no cached agent
			// does the same.
			var opened = agentId == null ? null
				: cache.ListAgentsAsync().GetAwaiter().GetResult()
					.FirstOrDefault(a => a.Id == agentId);
			var editor = new ChatAgentEditor();
			editor.Name.Text = opened?.Name ?? "";
			editor.Model.Text = opened?.Model ?? "";
			editor.Instructions.Text = opened?.Instructions ?? "";
			// Comparing with true turns a missing agent into an off switch.
			editor.SolutionTools.IsOn = opened?.SolutionTools == true;
			editor.FolderTools.IsOn = opened?.FolderTools == true;
			// The tool catalog is offered only when at least one tool module is loaded.
			if (toolAssembly.Modules.Count > 0)
				editor.SetToolCatalog(toolAssembly.ContributedGrants, toolAssembly.Modules,
					opened?.ModuleTools);
			// No saved grant list means the defaults derived from the modules' contributed grants
			// apply.
			editor.AppWideEnabled = settings.EnabledToolGrants
				?? ChatToolPolicy.DefaultEnabledWith(toolAssembly.ContributedGrants);
			// Each cached project becomes a tick, ticked only when the opened agent already lists
			// that project's id.
			editor.Projects = cache.ListProjectsAsync().GetAwaiter().GetResult().Select(p => new ChatAgentProjectTick(
				p.Id, p.Name, 0,
				Ticked: opened?.ProjectIds.Contains(p.Id) == true)).ToList();
			editor.SetGrants(opened?.ToolGrants);
			// Skills travel on the agent as plain ids; the catalog flags which are built in.
			var enabledSkills = opened?.SkillIds ?? Array.Empty<string>();
			// Built-in skills come first and always start unticked; skills scanned from skillsRoot
			// follow, ticked when their name is among the agent's SkillIds.
			editor.Skills =
			[
				.. BuiltInSkills.All.Select(s => new ChatAgentSkillTick(
					s.Frontmatter.Name, s.Frontmatter.Description, BuiltIn: true, Ticked: false)),
				.. SkillCatalog.Scan(new[] { skillsRoot }).Skills
					.Select(s => new ChatAgentSkillTick(
						s.Name, s.Description, BuiltIn: false, Ticked: enabledSkills.Contains(s.Name))),
			];
			// The default-agent switch is on only when some project already names this agent as
			// its default.
			editor.DefaultAgent.IsOn = opened != null
				&& cache.ListProjectsAsync().GetAwaiter().GetResult().Any(p => p.DefaultAgentId == opened.Id);
			// Runner options depend on the ticked projects, so ScopeChanged recomputes them while
			// keeping the runner that is currently selected.
			editor.SetRunners(RunnerCandidates(editor.TickedProjectIds), opened?.RunnerId);
			editor.ScopeChanged += () => editor.SetRunners(
				RunnerCandidates(editor.TickedProjectIds), editor.SelectedRunnerId);
			// "Change" turns the tool on app-wide and opens the same settings view the
			// left rail's gear opens.
			Action? closeEditor = null;
			// The handler captures closeEditor, which is assigned only once the dialog exists
			// below.
			editor.EnableAppWideRequested += tool =>
			{
				// A copy is taken, so adding the tool never alters the default list; the settings
				// are saved only when the tool was missing, which also keeps it from being listed
				// twice.
				var names = (settings.EnabledToolGrants
					?? ChatToolPolicy.DefaultEnabledWith(toolAssembly.ContributedGrants)).ToList();
				if (!names.Contains(tool))
				{
					names.Add(tool);
					// Settings are immutable here: a copy with the new list and a fresh UpdatedUtc
					// replaces the field before it is saved.
					settings = settings with
					{
						EnabledToolGrants = names,
						UpdatedUtc = DateTime.UtcNow,
					};
					work.Track(settingsService.SaveAsync(settings));
				}
				// The editor closes and the Agent settings category opens even when the tool was
				// already enabled.
				closeEditor?.Invoke();
				settingsView.SelectedCategory = ChatSettingsCategory.Agent;
				RefreshSettings();
				// The rail's gear opens settings the same way; keep the nav
				// item's selection on it.
				shell.ShowPage(settingsPage);
				nav.SelectedIndex = NavIndexOf("Settings");
			};

			var dialog = new Dialog
			{
				Title = opened == null ? "New agent" : opened.Name,
				Content = editor,
				Width = 600f,
			};
			// Assigning closeEditor here is what makes the app-wide handler able to close this
			// dialog.
			closeEditor = dialog.Close;
			var cancel = Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
			Button? save = null;
			// Duplicate, Delete and Schedule apply only to a stored agent, so a new agent's dialog
			// shows none of them.
			if (opened != null)
			{
				var duplicate = new Button { Text = "Duplicate", Variant = ButtonVariant.Outline };
				duplicate.Clicked += () =>
				{
					// Each left button closes the editor first, so the next prompt or dialog does
					// not open on top of it.
					dialog.Close();
					DuplicateAgent(opened);
				};
				dialog.LeftButtons.Add(duplicate);
				var delete = new Button { Text = "Delete agent", Variant = ButtonVariant.Outline };
				delete.Clicked += () =>
				{
					dialog.Close();
					DeleteAgent(opened);
				};
				dialog.LeftButtons.Add(delete);
				var plan = new Button { Text = "Schedule…", Glyph = IconGlyph.Calendar_1, Variant = ButtonVariant.Outline };
				plan.Clicked += () =>
				{
					dialog.Close();
					OpenSchedulePicker(initial: null, defaultAgentId: opened.Id);
				};
				dialog.LeftButtons.Add(plan);
			}

			save = new Button { Text = "Save" };
			// AttachSave owns the save flow and calls back with the saved agent; the callback then
			// updates the project default and the views.
			AgentEditorWiring.AttachSave(
				editor, save, opened, agentService, work, dialog.Close,
				saved =>
				{
					// A single-project agent is what answers for its containing project.
					if (saved.ProjectIds.Count == 1)
						work.Track(agentService.SetDefaultAgentAsync(
							saved.ProjectIds[0], saved.Id, editor.DefaultAgent.IsOn));
					// Keep the selected agent at its saved value.
					if (selectedAgent?.Id == saved.Id) selectedAgent = saved;
					// Both views are redrawn so a renamed or re-scoped agent shows its saved
					// values at once.
					RefreshBrowser();
					RefreshAgents();
				});
			dialog.Buttons.Add(cancel);
			dialog.Buttons.Add(save);
			scene.ShowDialog(dialog);
		}

		/// <summary>
		/// The editor's list of places a persona's runner may enlist; refusals travel
		/// as the words they are.
		/// </summary>
		internal IReadOnlyList<ChatAgentRunnerOption> RunnerCandidates(IReadOnlyList<string> ticked)
		{
			// The registry call blocks the caller and cannot be cancelled.
			var options = runnerRegistry.OptionsAsync(ticked, CancellationToken.None).GetAwaiter().GetResult();
			// Each option is copied field for field; a refusal keeps its text so the editor can
			// show it as written.
			return [.. options.Select(o =>
				new ChatAgentRunnerOption(o.Id, o.Name, o.ReachNote, o.Refusal))];
		}

		/// <summary>Linked folders for a conversation — its own dialog: one line per
		/// folder, Read automatic and Write opted in per folder, added only by an
		/// explicit act.</summary>
		internal void OpenChatFolders(ChatPanel pane)
		{
			// A missing scene, an unknown session for the pane or a session that fails to load
			// each end the call without a dialog.
			var scene = pane.Scene;
			if (scene == null) return;
			var sessionId = bench.SessionOf(pane);
			if (sessionId == null) return;
			var session = cache.LoadSessionAsync(sessionId).GetAwaiter().GetResult();
			if (session == null) return;
			// Edits work on this copy; the session changes only on Save, so Cancel discards them.
			var folders = session.Folders.ToList();
			var folderStack = new StackPanel { Spacing = 4f, AutoSize = true, StretchCross = true };
			// Refill rebuilds every row from folders after each change, because rows capture their
			// folder and would go stale.
			void Refill()
			{
				folderStack.Children.Clear();
				// An empty list shows a hint in place of rows.
				if (folders.Count == 0)
					folderStack.Children.Add(new TextBlock
					{
						Text = "No folders linked. Link one to let the agent read it.",
						FontSize = 12f,
					});
				foreach (var folder in folders)
				{
					var grid = new StackPanel { Orientation = Ixrito.Orientation.Horizontal, AutoSize = true, Spacing = 8f };
					grid.Children.Add(new TextBlock
					{
						Text = LinkedFolder.DisplayName(folder.Path),
						FontSize = 12.5f,
						Bounds = SKRect.Create(0f, 0f, 260f, 20f),
					});
					grid.Children.Add(new TextBlock { Text = "Read", FontSize = 11.5f, Bounds = SKRect.Create(0f, 0f, 40f, 20f) });
					var write = new ToggleSwitch { IsOn = folder.Write, Bounds = SKRect.Create(0f, 0f, 44f, 22f) };
					write.Toggled += _ =>
					{
						// The row is found by path at toggle time rather than by a captured
						// position, since removals shift positions; the record is replaced with a
						// copy that has the new Write value.
						var index = folders.FindIndex(f => f.Path == folder.Path);
						if (index >= 0) folders[index] = folders[index] with { Write = write.IsOn };
					};
					grid.Children.Add(write);
					var remove = new Button
					{
						Text = "Remove",
						Variant = ButtonVariant.Ghost,
						Bounds = SKRect.Create(0f, 0f, 76f, 26f),
					};
					remove.Clicked += () =>
					{
						// Removal also matches by path and then redraws the list.
						folders.RemoveAll(f => f.Path == folder.Path);
						Refill();
					};
					grid.Children.Add(remove);
					folderStack.Children.Add(grid);
				}
				// The stack's content size changes on every refill, so it must be laid out again.
				folderStack.Layout();
			}
			Refill();
			var link = new Button { Text = "Link folder…", Variant = ButtonVariant.Secondary };
			link.Bounds = SKRect.Create(0, 0, 130, 32);
			link.Clicked += () =>
			{
				var picked = scene.FileDialogs?.PickFolder(title: "Link a folder");
				// A cancelled pick (null or empty) and a path that is already linked are both
				// ignored.
				if (!string.IsNullOrEmpty(picked) && folders.All(f => f.Path != picked))
				{
					folders.Add(new LinkedFolder { Path = picked });
					Refill();
				}
			};
			var body = new StackPanel { Spacing = 6f, AutoSize = true, StretchCross = true };
			body.Children.Add(new TextBlock
			{
				Text = "Folders linked to this chat — read is automatic, Write is opt-in per folder",
				FontSize = 11.5f,
			});
			body.Children.Add(folderStack);
			body.Children.Add(link);
			var dialog = new Dialog { Title = "Chat folders", Content = body, Width = 540f };
			var cancel = Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
			var save = new Button { Text = "Save" };
			save.Clicked += () =>
			{
				// A fresh copy is stored on the session, and ChatSessionPersistence saves it with
				// the cache save passed as a callback.
				session.Folders = folders.ToList();
				session.UpdatedUtc = DateTime.UtcNow;
				work.Track(ChatSessionPersistence.SaveAsync(
					remote, session, chatDir, () => cache.SaveSessionAsync(session)));
				// The pane reads the folders again so the chat reflects the change.
				RefreshPane(pane);
				dialog.Close();
			};
			dialog.Buttons.Add(cancel);
			dialog.Buttons.Add(save);
			scene.ShowDialog(dialog);
		}

		/// <summary>
		/// Settings: building the view, the editing handlers and persistence.
		/// Tap-editable rows that redraw the page and save the answer.
		/// </summary>
		internal void RefreshSettings()
		{
			// The whole settings view is repopulated from `settings` on every call;
			// ClearHostHandlers runs before new handlers are attached.
			RefreshConnectionChrome();
			settingsView.ClearHostHandlers();

			// Accounts
			var editor = accounts = new AccountsEditor(() => settings, sparkUrl);
			// Local aliases for the account form's controls, shared by the closures below.
			var name = settingsView.DisplayName;
			var url = settingsView.BaseUrl;
			var apiKey = settingsView.ApiKey;
			var agentMode = settingsView.AgentMode;
			var tools = settingsView.Tools;
			var inlineImages = settingsView.InlineImages;
			var imageAttach = settingsView.ImageAttach;
			var model = settingsView.DefaultModel;
			var prompt = settingsView.SystemPrompt;
			prompt.Text = settings.SystemPrompt;
			var connection = new TextBox
			{
				Placeholder = "mongodb://…@10.99.99.1:10260/?tls=true&…",
				Text = BackupConnectionString() ?? "",
			};
			connection.Bounds = SKRect.Create(0, 0, 0, 34);

			settingsView.ProviderPresets = new[]
			{
				new ChatProviderPreset("ollama", "Ollama", "local", IconGlyph.Robot2_Outline),
				new ChatProviderPreset("lmstudio", "LM Studio", "local", IconGlyph.Cloud_Outline),
				new ChatProviderPreset("openai", "OpenAI-compatible", "", IconGlyph.Globe_2_Outline),
				new ChatProviderPreset("custom", "Custom", "manual", IconGlyph.Settings_Gear_2_Outline),
			};
			// The form shows which account it edits; only the built-in Spark account is read-only,
			// as ShowAccountForm opens it.
			void ShowEditable(string title, bool editable)
			{
				// Only these seven controls follow `editable`; the model and prompt boxes are left
				// as they are.
				settingsView.EditorTitle = title;
				name.IsEnabled = url.IsEnabled = apiKey.IsEnabled = agentMode.IsEnabled = tools.IsEnabled =
					inlineImages.IsEnabled = imageAttach.IsEnabled = editable;
			}
			settingsView.ProviderPicked += key =>
			{
				// When the key yields no preset form, the view is left unchanged.
				if (ApplyProviderPreset(key, settings.Accounts, sparkUrl) is not { } form) return;
				// The account currently shown is passed to AddDraft before the form is overwritten
				// with the preset's values.
				editor.AddDraft(editor.Show(editor.EditingId).Account);
				ShowEditable("New account", true);
				name.Text = form.DisplayName;
				url.Text = form.BaseUrl;
				apiKey.Text = form.ApiKey;
				agentMode.IsChecked = form.AgentMode;
				// The preset stores tools and image attach as indexes; any index above 0 checks
				// the box.
				tools.IsChecked = form.ToolsIndex > 0;
				inlineImages.IsChecked = form.ImageInline;
				imageAttach.IsChecked = form.ImageAttachIndex > 0;
				SelectModel(model, form.DefaultModel ?? "");
				RefreshAccounts(editor);
			};

			// The test uses the form's current text: a URL that does not parse as absolute becomes
			// a null BaseUrl, a blank key becomes null, and the result callback does nothing.
			settingsView.TestConnectionRequested += () =>
				work.Track(TestProviderAsync(new ChatProviderProfile
				{
					Kind = ChatProviderKind.Http,
					BaseUrl = Uri.TryCreate(url.Text.Trim(), UriKind.Absolute, out var baseUrl) ? baseUrl : null,
					ApiKey = apiKey.Text.Trim() == "" ? null : apiKey.Text.Trim(),
				}, _ => { }));
			settingsView.CancelRequested += CancelSettingsEdit;

			// These handlers are stored in fields and invoked through the forwarding subscriptions
			// at the end, so the closures over this call's editor and controls are the ones that
			// run.
			onSelectAccount = id =>
			{
				var opened = editor.Show(id).Account;
				if (opened == null) return;
				// Only the account with id "spark" opens read-only; a draft being created is
				// titled "New account".
				ShowEditable(editor.IsCreating ? "New account" : opened.DisplayName, opened.Id != "spark");
				name.Text = opened.DisplayName;
				url.Text = opened.BaseUrl;
				// A stored key is never shown back in the box.
				apiKey.Text = "";
				agentMode.IsChecked = opened.Capabilities.AgentMode;
				tools.IsChecked = opened.Capabilities.Tools;
				inlineImages.IsChecked = opened.Capabilities.InlineImages;
				imageAttach.IsChecked = opened.Capabilities.ImageAttach;
				// The model picker shows the app-wide default model, not a value stored per
				// account.
				SelectModel(model, settings.DefaultModel);
				RefreshAccounts(editor);
			};
			onAddAccount = () =>
			{
				// A new account starts as "Custom" with tools and inline images on, agent mode and
				// image attach off, and no model.
				editor.AddDraft(editor.Show(editor.EditingId).Account);
				ShowEditable("New account", true);
				name.Text = "Custom";
				url.Text = "";
				apiKey.Text = "";
				agentMode.IsChecked = false;
				tools.IsChecked = true;
				inlineImages.IsChecked = true;
				imageAttach.IsChecked = false;
				SelectModel(model, "");
				RefreshAccounts(editor);
			};
			onRemoveAccount = id =>
			{
				editor.Remove(id);
				RefreshAccounts(editor);
			};

			var themePick = settingsView.ThemeChoice;
			var fontScale = settingsView.FontScale;
			// SettingsEdits maps the stored theme to its picker position.
			themePick.SelectedIndex = SettingsEdits.ThemeIndexFor(settings.Theme);
			fontScale.Value = settings.FontScale;
			settingsView.LineHeight.Value = settings.LineHeight;
			settingsView.ParagraphSpacing.Value = settings.ParagraphSpacing;
			settingsView.ListItemSpacing.Value = settings.ListItemSpacing;
			settingsView.MessageSpacing.Value = settings.MessageSpacing;
			settingsView.ReadingWidth = settings.ReadingWidth;
			settingsView.ExpandActivityWhileRunning = settings.ExpandActivityWhileRunning;
			// A saved null means "not chosen", so the system's reduce-motion value is shown
			// instead.
			settingsView.ReduceMotion.IsOn = settings.ReduceMotion ?? motion.ReduceMotion;
			// Known preset names map to positions 0–2; any other name, such as a hand-tuned
			// density, maps to 3.
			settingsView.DensityPreset.SelectedIndex =
				settingsView.CurrentDensity.PresetName switch
				{
					"Compact" => 0,
					"Comfortable" => 1,
					"Relaxed" => 2,
					_ => 3,
				};
			// The appearance controls are redrawn from the values just set.
			settingsView.RefreshAppearance(fromPreset: true);
			onAppearanceChanged = SaveAppearanceSettings;
			settingsView.SendKey = settings.ComposerSendKey;
			// The count is shown with its unit, e.g. 8 becomes "8 lines"; SaveComposerSettings
			// passes the text back as it stands.
			settingsView.MaxLines.Text = $"{settings.ComposerMaxLines} lines";
			settingsView.ComposerPlaceholder.Text = settings.ComposerPlaceholder;
			settingsView.RestoreDraft.IsOn = settings.RestoreDraftOnReopen;
			settingsView.ParkDraft.IsOn = settings.ParkDraftOnStagedRestore;
			settingsView.ShowStage.IsChecked = settings.ShowStageButton;
			settingsView.ShowAttach.IsChecked = settings.ShowAttachButton;
			settingsView.ShowLinkFolders.IsChecked = settings.ShowLinkFoldersButton;
			settingsView.ShowModelChip.IsChecked = settings.ShowModelChip;
			settingsView.ShowDictate.IsChecked = settings.ShowDictateButton;
			settingsView.SendDictation.IsOn = settings.SendDictationImmediately;
			settingsView.OpenDrawerOnSlash.IsOn = settings.OpenDrawerOnSlash;
			settingsView.SetVisibleSlashCommands(settings.VisibleSlashCommands);
			settingsView.ComposerChanged += SaveComposerSettings;
			settingsView.ShowConnection(BackupConnectionString());
			settingsView.DataFolder.Text = chatDir;
			settingsView.ShowRetention(settings.KeepSessionDays, settings.AttachmentCacheMb);
			settingsView.Grounding.IsOn = settings.GroundingEnabled;
			settingsView.SyncToSpark.IsOn = settings.SyncToSpark;
			// Without a backup connection the status says nothing is configured; otherwise it
			// waits for an explicit test.
			settingsView.ShowStorageStatus(BackupConnectionString() == null
				? "· no connection configured" : "· not tested yet", false);
			// The grounding corpus list is fixed here, with linked folders marked as loaded on
			// demand.
			settingsView.ShowCorpora(new[]
			{
				new GroundingCorpus("Ixrito.Library docs", "indexed", IconGlyph.File_Outline),
				new GroundingCorpus("layout-contract.md", "indexed", IconGlyph.File_Outline),
				new GroundingCorpus("Linked folders (per session)", "on demand", IconGlyph.Folder_Outline),
			});
			settingsView.ShowIndexStatus("· not rebuilt this session", false);
			settingsView.DataSyncChanged += SaveDataKnowledgeSettings;
			settingsView.OpenLogFolderRequested += () => RevealData(chatDir);
			// The report blocks on three cache counts and is copied only when the view has a scene
			// with a clipboard.
			settingsView.CopyDiagnosticsRequested += () =>
			{
				var report = DiagnosticsReport.Compose(
					AdvancedSettingsVersion.VersionLine(),
					BackupConnectionString() == null ? "local only" : "local + Spark",
					cache.ListSessionsAsync().GetAwaiter().GetResult().Count,
					cache.ListAgentsAsync().GetAwaiter().GetResult().Count,
					cache.ListProjectsAsync().GetAwaiter().GetResult().Count,
					chatDir,
					DateTime.UtcNow);
				settingsView.Scene?.Clipboard?.SetText(report);
			};
			settingsView.ResetRequested += () =>
			{
				var scene = settingsView.Scene;
				if (scene == null) return;
				MessageBox.Show(scene, "Reset settings?",
					$"Everything returns to defaults. Kept: {string.Join(", ", AdvancedSettings.ResetKeeps)}.",
					index =>
					{
						// Index 1 is "Reset"; Cancel or any other index keeps the current
						// settings.
						if (index != 1) return;
						settings = SettingsMaintenanceService.Reset(settings, DateTime.UtcNow);
						work.Track(settingsService.SaveAsync(settings));
						ApplyAppearance();
						// Only the bench slots that hold chat panels take the reset font scale and
						// reading width.
						foreach (var pane in new[] { bench.First, bench.Second }.OfType<ChatPanel>())
						{
							pane.FontScale = settings.FontScale;
							pane.ReadingWidth = settings.ReadingWidth;
						}
						// The view is rebuilt so every control shows the reset values.
						RefreshSettings();
					},
					new[] { "Cancel", "Reset" });
			};
			settingsView.ClearCacheRequested += () =>
			{
				// Freed bytes are shown in MB (1,048,576 bytes each) with at most one decimal:
				// 1,572,864 gives "1.5 MB" and 3,145,728 gives "3 MB".
				var freed = SettingsMaintenanceService.ClearAttachmentCache(chatDir);
				settingsView.ShowStorageStatus(
					$"· cleared {freed / 1_048_576.0:0.#} MB of cached attachments", true);
			};
			settingsView.ExportSessionsRequested += () =>
			{
				var path = settingsView.Scene?.FileDialogs?.SaveFile(
					"Export all sessions", "ixrito-sessions.json");
				// A cancelled save dialog, or no scene or file dialogs, gives null and nothing is
				// exported.
				if (path == null) return;
				work.Track(maintenance.ExportSessionsAsync(path, CancellationToken.None));
			};

			settingsView.TestStorageConnectionRequested += () =>
			{
				// With remote storage disabled, and likewise with no connection string, the test
				// stops with a status line and no probe is made.
				if (!options.RemoteEnabled)
				{
					settingsView.ShowStorageStatus("· isolated data directory — remote disabled", false);
					return;
				}
				var connectionToTest = BackupConnectionString();
				if (connectionToTest == null)
				{
					settingsView.ShowStorageStatus("· nothing configured to test", false);
					return;
				}

				// "testing…" is shown at once, because the probe finishes later on another path.
				settingsView.ShowStorageStatus("· testing…", false);
				work.Track(TestBackupAsync(connectionToTest));
			};

			async Task TestBackupAsync(string connectionToTest)
			{
				// The probe service is optional; NoStorageProbe stands in when none is registered.
				var probe = services.GetService<IStorageProbe>() ?? NoStorageProbe.Instance;
				var result = await probe.ProbeAsync(connectionToTest, CancellationToken.None);
				// The result is posted through the dispatcher so the status row updates on its
				// context; the flag reports whether a connection was made.
				dispatcher.Post(_ =>
					settingsView.ShowStorageStatus(StorageStatusText.For(result), result.Connected), null);
			}

			// Agents
			settingsView.DefaultMode = InteractionModeOf(settings.DefaultInteractionMode);
			settingsView.AutoApproveReadOnly.IsOn = settings.AutoApproveReadOnly;
			settingsView.RememberApprovals.IsOn = settings.RememberApprovals;
			// Numeric limits are shown as plain text; the agent-defaults handler reads them back.
			settingsView.MaxToolCalls.Text = settings.MaxToolCalls.ToString();
			settingsView.ToolTimeout.Text = settings.ToolTimeoutSeconds.ToString();
			// Nothing saved yet means the modules' current grants apply.
			settingsView.EnabledGrants = settings.EnabledToolGrants
				?? ChatToolPolicy.DefaultEnabledWith(toolAssembly.ContributedGrants);
			settingsView.AgentDefaultsChanged += SaveAgentDefaults;

			// Advanced
			settingsView.LogRawTraffic.IsOn = settings.LogRawTraffic;
			settingsView.KeepStreamTimings.IsOn = settings.KeepStreamTimings;
			settingsView.LogLevel.Text = settings.LogLevel;
			settingsView.KeepLogsFor.Text = $"{settings.KeepLogsDays} days";
			settingsView.RequestTimeout.Text = settings.RequestTimeoutSeconds.ToString();
			settingsView.ServerProbeInterval.Text = settings.ServerProbeSeconds.ToString();
			settingsView.TrustPinnedCertificate.IsOn = settings.TrustPinnedSparkCertificate;
			// Each experiment switch is set only when the view has a control under that key.
			settingsView.ExperimentFor("splitView")?.IsOn = settings.ExperimentSplitView;
			settingsView.ExperimentFor("inlineFormRendering")?.IsOn = settings.ExperimentInlineFormRendering;
			settingsView.ExperimentFor("voiceInput")?.IsOn = settings.ExperimentVoiceInput;
			settingsView.AdvancedChanged += SaveAdvanced;
			settingsView.JsonRequested += ShowSettingsJson;
			settingsView.JsonValidator = ValidateSettingsJson;
			settingsView.JsonFormatter = FormatSettingsJson;
			settingsView.JsonAccepted += json =>
			{
				// JSON that does not parse into settings changes nothing; valid JSON replaces,
				// saves and redisplays all settings.
				if (SettingsDocument.Parse(json, settings, out _).Settings is not { } value) return;
				settings = value;
				work.Track(settingsService.SaveAsync(settings));
				RefreshSettings();
			};

			// The account form opens on whichever account the editor is currently editing.
			ShowAccountForm(editor.EditingId);

			onSaveSettings = SaveConnectionSettings;
			// These subscriptions forward through the handler fields, so they always call the
			// closures set on the most recent refresh.
			settingsView.AddAccountRequested += () => onAddAccount?.Invoke();
			settingsView.RemoveAccountRequested += id => onRemoveAccount?.Invoke(id);
			settingsView.AccountSelected += id => onSelectAccount?.Invoke(id);
			settingsView.SaveRequested += () => onSaveSettings?.Invoke();
			settingsView.AppearanceChanged += () => onAppearanceChanged?.Invoke();
		}

		/// <summary>
		/// Builds the appearance values from the view, applies them app-wide, pushes them to each
		/// open chat pane, then saves.
		/// </summary>
		internal void SaveAppearanceSettings()
		{
			// The density is read once so the saved settings and each pane get the same value.
			var density = settingsView.CurrentDensity;
			settings = SettingsEdits.Appearance(settings, new AppearanceValues(
				settingsView.FontScale.Value,
				settingsView.ThemeChoice.SelectedIndex,
				density,
				settingsView.ReadingWidth,
				settingsView.ExpandActivityWhileRunning,
				settingsView.ReduceMotion.IsOn), DateTime.UtcNow);

			ApplyAppearance();
			foreach (var pane in new[] { bench.First, bench.Second }.OfType<ChatPanel>())
			{
				pane.FontScale = settings.FontScale;
				pane.Density = density;
				pane.ReadingWidth = settings.ReadingWidth;
				ApplyMessageSpacing(pane);
			}
			work.Track(settingsService.SaveAsync(settings));
		}

		/// <summary>
		/// Collects every composer control into one value, updates the settings, refreshes the open
		/// panes and then saves.
		/// </summary>
		internal void SaveComposerSettings()
		{
			var values = new ComposerValues(
				settingsView.SendKey,
				settingsView.MaxLines.Text,
				settingsView.ComposerPlaceholder.Text,
				settingsView.RestoreDraft.IsOn,
				settingsView.ParkDraft.IsOn,
				settingsView.ShowStage.IsChecked,
				settingsView.ShowAttach.IsChecked,
				settingsView.ShowLinkFolders.IsChecked,
				settingsView.ShowModelChip.IsChecked,
				settingsView.ShowDictate.IsChecked,
				settingsView.SendDictation.IsOn,
				settingsView.OpenDrawerOnSlash.IsOn,
				settingsView.VisibleSlashCommands);
			// The max-lines text such as "8 lines" is handed over as it stands;
			// SettingsEdits.Composer turns it into the stored setting.
			settings = SettingsEdits.Composer(settings, values, DateTime.UtcNow);

			foreach (var pane in new[] { bench.First, bench.Second }.OfType<ChatPanel>())
			{
				pane.Placeholder = settings.ComposerPlaceholder;
				pane.ShowDictateButton = settings.ShowDictateButton;
			}
			// The composer that greets a new conversation follows the dictation row too.
			shell.Home.ShowDictateButton = settings.ShowDictateButton;
			// The save is tracked, not awaited, so the panes already show the new values before it
			// completes.
			work.Track(settingsService.SaveAsync(settings));
		}

		/// <summary>
		/// Saves grounding, sync, session retention and cache-limit edits; the last two are passed
		/// as the text boxes' raw text.
		/// </summary>
		internal void SaveDataKnowledgeSettings()
		{
			var values = new DataSyncValues(
				settingsView.Grounding.IsOn,
				settingsView.SyncToSpark.IsOn,
				settingsView.KeepSessions.Text,
				settingsView.CacheLimit.Text);
			settings = SettingsEdits.DataSync(settings, values, DateTime.UtcNow);
			work.Track(settingsService.SaveAsync(settings));
		}
	}
}
