/*
 * Builds the chat page by wiring a ChatAppShell to the chat panel, the scene and, when a cache is
 * given, the workflow, agent and run storage. Local functions and lambdas share captured state:
 * the open workflow's id and document, the canvas undo history, and the cancellation source of the
 * current canvas run. Shell events call these handlers. Async work is handed to a PendingWork
 * tracker rather than awaited, and its UI updates are posted back through the dispatcher. Keyboard
 * chords reach a page hook installed on the scene before the page is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Ixrito.Application;
using Ixrito.Chat;
using Ixrito.Chat.Agents;
using Ixrito.Chat.Storage;
using Ixrito.Chat.Application;
using Ixrito.Workflows;
using Ixrito.Workflows.Ui;

namespace Ixrito.Chat.Composition;

internal static partial class ChatAppComposition
{
	/// <summary>
	/// Many handlers below use cache, scheduleService and dispatcher with the null-forgiving
	/// operator, so the storage, scheduling and background features expect those arguments to be
	/// supplied.
	/// </summary>
	internal static UiPage ChatPage(ChatPanel panel, UiScene scene, FrameDispatcher? dispatcher = null,
		ChatShowcase? showcase = null, ChatMicroPanel? micro = null, string? workflowFile = null,
		string? skillsRoot = null, IChatStore? cache = null, ScheduleService? scheduleService = null)
	{
		var page = new UiPage();
		// Each async handler below passes its task to work.Track instead of awaiting it, so button
		// clicks return at once.
		var work = new PendingWork(dispatcher);

		var bench = new ChatWorkbench(panel);

		// The workflow service exists only when a cache is given; the library, rename, duplicate,
		// delete and save handlers all go through it.
		var workflowService = cache is { } openedCache ? new WorkflowService(openedCache) : null;

		var panelModels = panel.BuildModelList();
		// When the panel lists no models, the fallback map is built from a one-element array
		// holding LocalFallbackModel, so BuildFallbackModelMap never receives an empty list.
		var panelModelFallback = panelModels.Count > 0
			? panelModels
			: new[] { LocalFallbackModel };
		// The agent factory gets its own WorkflowService over the same cache, a separate instance
		// from workflowService above.
		var workflowAgents = WorkflowAgentFactory.Default(
			panelModels, modelFallback: BuildFallbackModelMap(panelModelFallback),
			workflows: cache is { } sharedCache ? new WorkflowService(sharedCache) : null);
		// The skills root is chosen in order: a non-blank argument, then the directory of
		// workflowFile (for "flows/a.json" that is "flows"), then ResolveSkillsRoot(null).
		skillsRoot = !string.IsNullOrWhiteSpace(skillsRoot)
			? skillsRoot
			: workflowFile is { Length: > 0 } file
			? ActionWorkflow.ResolveSkillsRoot(Path.GetDirectoryName(file))
			: ActionWorkflow.ResolveSkillsRoot(null);
		// Holds serialized graph snapshots for Cmd/Ctrl+Z; it is re-initialised each time a
		// library workflow opens.
		var workflowHistory = new WorkflowHistory();
		WorkflowDocument? openWorkflowDocument = null;
		// Which library workflow is open on the canvas.
		string? openWorkflowId = null;
		// The in-flight canvas run; Stop cancels it.
		CancellationTokenSource? canvasRun = null;

		var terminal = bench.TerminalPane;
		// The panel and the workbench share one terminal pane instance.
		panel.TerminalPane = terminal;
		var shell = new ChatAppShell(bench, workflowFile, skillsRoot: skillsRoot,
			workflowService: workflowService);
		shell.Workflows.WorkflowAgents = workflowAgents;
		scene.BigMessage = "chat page";
		// The accent colour differs between Light mode and every other activity bar mode.
		shell.ActivityBar.Appearance.AccentColor = shell.ActivityBarMode == ActivityBarMode.Light
			? new SKColor(0, 122, 204)
			: new SKColor(194, 108, 58);
		// Skill handlers are attached only when a skills root was resolved; without one, the
		// set-folder, delete and new actions have no subscriber here.
		if (skillsRoot != null)
		{
			shell.Skills.SetSkillFolder += skill => ShowSetSkillFolderDialog(scene, shell.Skills, skill, skillsRoot);
			shell.Skills.DeleteSkill += skill => showRemoveSkillDialog(skill);
			shell.Skills.NewSkill += () => showNewSkillDialog();
		}

		// Confirms removing a skill that has a folder on disk.
		void showRemoveSkillDialog(SkillEntry skill)
		{
			if (skill.FolderPath == null)
				return;
			var content = new StackPanel { Spacing = 8f, AutoSize = true, StretchCross = true };
			var message = new TextBlock { Text = SkillService.RemovalMessage(skill), FontSize = 12f, LineSpacing = 1.5f };
			message.Bounds = SKRect.Create(0f, 0f, 0f, 60f);
			content.Children.Add(message);
			var confirm = new Dialog { Title = "Remove '" + skill.Name + "'?", Content = content, Width = 460f };
			Button remove = new() { Text = "Remove skill" };
			remove.Clicked += () => RemoveSkill(shell.Skills, skill, confirm);
			// Cancel is added before the action button in every dialog on this page, so the action
			// button comes last.
			var cancel = Dismiss(confirm, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
			confirm.Buttons.Add(cancel);
			confirm.Buttons.Add(remove);
			scene.ShowDialog(confirm);
		}

		void showNewSkillDialog()
		{
			// The dialog body checks candidate names with SkillService.ValidateName.
			var body = new SkillNewDialogBody(skillsRoot) { NameValidator = name => SkillService.ValidateName(name) };
			var dialog = new Dialog { Title = "New skill", Content = body, Width = 500f };
			Button create = new() { Text = "Create skill" };
			create.Clicked += () => CreateSkill(shell.Skills, body, dialog);
			var cancel = Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
			dialog.Buttons.Add(cancel);
			dialog.Buttons.Add(create);
			scene.ShowDialog(dialog);
		}

		// These toggles flip panel flags; the icon theme is seeded from the panel, and later
		// changes flow from the shell to the panel only.
		shell.WorkflowSidebarToggled += () => panel.ShowActiveWorkflows = !panel.ShowActiveWorkflows;
		shell.ThemeToggled += () => panel.WorkflowsDark = !panel.WorkflowsDark;
		shell.IconTheme = panel.IconTheme;
		shell.IconThemeChanged += theme => panel.IconTheme = theme;
		shell.EditorOnlyToggled += () => panel.MinimalHideExplorer = !panel.MinimalHideExplorer;
		shell.Workflows.EditorOnlyToggled += () => panel.MinimalHideWorkflowsMenu = !panel.MinimalHideWorkflowsMenu;

		// The workflow library lists every stored workflow, sorted by name.
		Action refreshWorkflowLibrary = () =>
		{
			// Waits synchronously on ListAsync. Posted callbacks call this from the dispatcher
			// after async work completes.
			var workflows = workflowService!.ListAsync(CancellationToken.None).GetAwaiter().GetResult();
			// The selection is set before the rows are replaced; it is null while no workflow is
			// open.
			shell.Workflows.Library.SelectedId = openWorkflowId;
			shell.Workflows.Library.SetRows(workflows
				.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase)
				.Select(w => new WorkflowLibraryRow(w.Id, w.Name, IsQueryOnly(w)))
				.ToList());
		};
		// The picker lists this installation's enabled agents.
		Func<IReadOnlyList<WorkflowReferenceOption>> workflowReferenceAgents = () =>
		{
			// Disabled agents are dropped, and names sort case-insensitively.
			var agents = cache!.ListAgentsAsync(CancellationToken.None).GetAwaiter().GetResult();
			return agents
				.Where(a => a.Enabled)
				.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
				.Select(a => new WorkflowReferenceOption(a.Id, a.Name))
				.ToList();
		};
		Func<IReadOnlyList<WorkflowReferenceOption>> workflowReferenceTools = () =>
		{
			// Tools sort by ordinal, case-sensitive name, unlike agents and workflows; the tool
			// name serves as both id and label.
			var tools = ToolCatalog(null);
			return tools
				.OrderBy(t => t.Name, StringComparer.Ordinal)
				.Select(t => new WorkflowReferenceOption(t.Name, t.Name))
				.ToList();
		};
		// The picker's list is every *other* library workflow — the open one can't
		// pick itself.
		Func<IReadOnlyList<WorkflowReferenceOption>> workflowReferenceWorkflows = () =>
		{
			var workflows = workflowService!.ListAsync(CancellationToken.None)
				.GetAwaiter().GetResult();
			return workflows
				.Where(w => w.Id != openWorkflowId)
				.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase)
				.Select(w => new WorkflowReferenceOption(w.Id, w.Name))
				.ToList();
		};
		Action<string> openLibraryWorkflow = id =>
		{
			// An unreadable document only sets the status text; the previously open id, document
			// and canvas stay as they were.
			var document = workflowService!.OpenAsync(id, CancellationToken.None).GetAwaiter().GetResult();
			if (document is null)
			{
				shell.Workflows.StatusText = "That workflow could not be opened — its document is unreadable.";
				return;
			}
			// The id and document are stored first. The undo baseline is snapshotted only after
			// SetGraph, so the first Undo cannot go past the loaded graph. The library refresh
			// comes last so its selection uses the new id.
			openWorkflowId = id;
			openWorkflowDocument = document;
			shell.Workflows.NothingOpen = false;
			shell.Workflows.WorkflowDescription = document.Description;
			shell.Workflows.WorkflowFilePath = SkillTarget(document.Name);
			shell.Workflows.SetGraph(WorkflowDocumentMapper.ToGraph(document), document.Name);
			shell.Workflows.RunPane.SetInputs(WorkflowDocumentMapper.ToInputFields(document));
			shell.Workflows.StatusText = "";
			workflowHistory.Init(WorkflowGraphSnapshot.Write(shell.Workflows.Canvas.Graph));
			ShowWorkflowLayers();
			refreshWorkflowLibrary();
		};
		// The library is filled once at build time when storage is present.
		if (workflowService is not null)
			refreshWorkflowLibrary();
		shell.Workflows.RefreshRequested += refreshWorkflowLibrary;
		shell.Workflows.NewRequested += () =>
		{
			var body = new WorkflowNewDialogBody();
			var dialog = new Dialog { Title = "New workflow", Content = body, Width = 480f };
			Button create = new() { Text = "Create" };
			create.Clicked += () =>
			{
				// The dialog closes immediately; creation continues as a tracked task and opens
				// the result when it finishes.
				work.Track(createWorkflowAsync(body.Name));
				dialog.Close();
			};
			var cancel = Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
			dialog.Buttons.Add(cancel);
			dialog.Buttons.Add(create);
			scene.ShowDialog(dialog);
		};
		// Create a workflow in the database — empty canvas, or the sample graph.
		async Task createWorkflowAsync(string name, bool fromSample = false)
		{
			// A blank name creates nothing.
			if (name.Length == 0)
				return;
			// The New dialog passes only a name, so it always produces an empty graph; the sample
			// graph is used only when a caller passes fromSample true.
			var document = WorkflowDocumentMapper.ToDocument(fromSample ? SampleWorkflowGraph() : new WorkflowGraph(), name, null);
			// ConfigureAwait(false) lets the continuation leave the UI thread, which is why the
			// refresh and open are posted through the dispatcher.
			var created = await workflowService!.CreateAsync(document, CancellationToken.None).ConfigureAwait(false);
			dispatcher!.Post(_ =>
			{
				refreshWorkflowLibrary();
				openLibraryWorkflow(created.Saved!.Id);
			}, null);
		}

		// Rename a library workflow.
		Action<string> renameLibraryWorkflow = id =>
		{
			// The current name is found by listing every workflow; an id no longer in the list
			// opens no dialog.
			var existing = workflowService!.ListAsync(CancellationToken.None).GetAwaiter().GetResult()
				.FirstOrDefault(w => w.Id == id);
			if (existing is null)
				return;
			var name = new TextBox { Text = existing.Name };
			var dialog = new Dialog { Title = "Rename workflow", Content = name, Width = 420f };
			Button rename = new() { Text = "Rename" };
			rename.Clicked += () =>
			{
				// The name is trimmed, so an all-space entry becomes empty and renameWorkflowAsync
				// does nothing.
				work.Track(renameWorkflowAsync(id, name.Text.Trim()));
				dialog.Close();
			};
			var cancel = Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
			dialog.Buttons.Add(cancel);
			dialog.Buttons.Add(rename);
			scene.ShowDialog(dialog);
		};
		async Task renameWorkflowAsync(string id, string name)
		{
			// A blank name cancels.
			if (name.Length == 0)
				return;
			var document = await workflowService!.OpenAsync(id, CancellationToken.None);
			if (document is null)
				return;
			document.Name = name;
			var result = await workflowService.CommitAsync(id, document, CancellationToken.None);
			dispatcher!.Post(_ =>
			{
				if (result.Saved is not null)
				{
					// The canvas title changes only when the renamed workflow is the one open; a
					// refused commit changes nothing.
					if (openWorkflowId == id)
						shell.Workflows.DocumentName = name;
					refreshWorkflowLibrary();
					shell.Workflows.StatusText = "Renamed.";
				}
			}, null);
		}
		async Task duplicateWorkflowAsync(string id)
		{
			var original = await workflowService!.OpenAsync(id, CancellationToken.None);
			if (original is null)
				return;
			// Duplicate → `<name> copy`.
			original.Name = original.Name + " copy";
			var copy = await workflowService.CommitAsync(null, original, CancellationToken.None);
			dispatcher!.Post(_ =>
			{
				refreshWorkflowLibrary();
				// The library refreshes even if the copy was refused, but nothing is opened then.
				if (copy.Saved is not null)
					openLibraryWorkflow(copy.Saved.Id);
			}, null);
		}
		// Delete a library workflow, confirming and showing what else depends on it.
		Action<string> deleteLibraryWorkflow = id =>
		{
			var workflows = workflowService!.ListAsync(CancellationToken.None).GetAwaiter().GetResult();
			var target = workflows.FirstOrDefault(w => w.Id == id);
			if (target is null)
				return;
			// Every stored document is deserialized. A workflow counts as a referrer when it has a
			// sub-workflow node whose "workflow" prop equals the target's name, so matching is by
			// name, not id, and a self-reference lists the target itself.
			var referrers = workflows.Where(w => FindGraph(WorkflowDocument.Deserialize(w.DocumentJson))
				.Nodes.Any(n => SubWorkflowNodeKit.Kit.KindMatches(n.KindId) && n.Props["workflow"] == target!.Name)).Select(w => w.Name).ToList();
			// Runs are matched to the workflow by id.
			var linked = cache!.ListRunsAsync(CancellationToken.None).GetAwaiter().GetResult()
				.Count(r => r.WorkflowId == id);
			var impact = new List<string>();
			// For example, 3 linked runs give "3 runs keep their history…". One referrer "A" gives
			// "A references this…", while "A" and "B" give "A, B reference this…".
			if (linked > 0)
				impact.Add($"{linked} run{(linked == 1 ? "" : "s")} keep their history — the workflow chip reads \"deleted\".");
			if (referrers.Count > 0)
				impact.Add($"{string.Join(", ", referrers)} reference{(referrers.Count == 1 ? "s" : "")} this as a sub-workflow and will fail validation until re-pointed.");
			if (impact.Count == 0)
				impact.Add("Nothing else references it.");
			var dialog = new Dialog
			{
				Title = $"Delete “{target.Name}”?",
				Content = new TextBlock { Text = string.Join("\n\n", impact), FontSize = 12.5f, LineSpacing = 1.5f },
				Width = 460f
			};
			Button delete = new() { Text = "Delete" };
			delete.Clicked += () =>
			{
				// The impact text was computed when the dialog opened; the delete itself runs
				// after the dialog closes.
				work.Track(deleteWorkflowAsync(id));
				dialog.Close();
			};
			var cancel = Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
			dialog.Buttons.Add(cancel);
			dialog.Buttons.Add(delete);
			scene.ShowDialog(dialog);
		};
		async Task deleteWorkflowAsync(string id)
		{
			await workflowService!.DeleteAsync(id, CancellationToken.None);
			dispatcher!.Post(_ =>
			{
				refreshWorkflowLibrary();
			}, null);
		}
		// The library row menu: rename, duplicate or delete.
		Action<string, WorkflowRowAction> workflowRowAction = (id, action) =>
		{
			// Rename and Delete open confirmation dialogs. Duplicate starts at once without one.
			// Any other action is ignored.
			switch (action)
			{
				case WorkflowRowAction.Rename:
					renameLibraryWorkflow(id);
					return;
				case WorkflowRowAction.Duplicate:
					work.Track(duplicateWorkflowAsync(id));
					return;
				case WorkflowRowAction.Delete:
					deleteLibraryWorkflow(id);
					return;
				default:
					return;
			}
		};

		shell.Workflows.ActionsChanged += () => panel.NotifyWorkflowsChanged();
		shell.Workflows.RunRequested += () =>
		{
			// Inputs are checked before running; a refusal is shown instead of a run.
			if (shell.Workflows.RunPane.StartRefusal is { } refusal)
			{
				shell.Workflows.RunPane.ShowRefusal(refusal);
				return;
			}
			// A new run cancels the previous one before replacing the source, so Stop always
			// targets the latest run.
			canvasRun?.Cancel();
			canvasRun = new CancellationTokenSource();
			work.Track(runCanvasAsync(canvasRun.Token));
		};
		shell.Workflows.ApprovalResolved += approved =>
		{
			// A resolved approval is logged as an Info event with time 0.
			shell.Workflows.EventsPane.Post(new WorkflowEventRow(0d, approved ? "approval granted" : "approval denied",
				Ixrito.Workflows.Ui.WorkflowEventTone.Info));
		};
		shell.Workflows.CancelRequested += () =>
		{
			// The Stop button cancels the in-flight run.
			canvasRun?.Cancel();
		};

		// Runs the canvas document, streaming its text into the run pane's events
		// and its approval gates into approval cards.
		async Task runCanvasAsync(CancellationToken ct)
		{
			var workflows = shell.Workflows;
			// The document comes from the live canvas graph and name, layered on the last opened
			// or saved document, so unsaved edits are what runs.
			var document = WorkflowDocumentMapper.ToDocument(workflows.Canvas.Graph, workflows.DocumentName, openWorkflowDocument);
			var inputs = workflows.RunPane.Values;
			workflows.RunPane.BeginRun(workflows.DocumentName);
			var surface = new WorkflowSurfaceSink(workflows, new WorkflowRunRecorder(cache!, null));
			var run = new WorkflowRun(document,
				new WorkflowBuildContext(workflowAgents, ToolCatalog(null), panel.Model, null),
				surface, null)
			{
				// A canvas never opened from or saved to the library runs with an empty
				// WorkflowId.
				WorkflowId = openWorkflowId ?? "",
				Mode = panel.Mode,
				Inputs = inputs
			};
			bool ok = true, stopped = false;
			try
			{
				// The run input is a single user message composed from the run pane's values.
				await foreach (var d in run.StreamAsync(new ChatRequest(panel.Model,
					new[] { new ChatMessage(ChatRole.User, ComposeRunInput(inputs), null) }), ct))
				{
					// Empty text deltas post nothing.
					if (d.TextDelta is { Length: > 0 } text)
						workflows.RunPane.PostEvent(new WorkflowTraceEvent(WorkflowTraceKind.Status, "", text));
					if (d.Approval is { } gate)
					{
						// "Title: body" questions split into the card's title and body.
						var index = gate.Question.IndexOf(": ", StringComparison.Ordinal);
						workflows.RunPane.PostApproval(index > 0 ? gate.Question[..index] : "Approval",
							gate, index > 0 ? gate.Question[(index + 2)..] : gate.Question);
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Only cancellation is caught here; any other exception ends the tracked task
				// without reaching EndRun.
				stopped = true;
			}
			// The run's verdict comes from the surface when it recorded an end.
			ok = surface.Ended is { } ended ? ended.Item1 : !stopped;
			var outcome = surface.Ended is { } endedWith ? endedWith.Item3 : null;
			dispatcher!.Post(_ =>
			{
				workflows.RunPane.EndRun(ok, stopped, outcome);
			}, null);
		}

		// Save commits the canvas to its open library row and shows the validation
		// problems.
		async Task saveWorkflowAsync()
		{
			// With nothing open, openWorkflowId is null and the commit stores the canvas as a new
			// row.
			var document = WorkflowDocumentMapper.ToDocument(shell.Workflows.Canvas.Graph, shell.Workflows.DocumentName, openWorkflowDocument);
			var result = await workflowService!.CommitAsync(openWorkflowId, document, CancellationToken.None);
			// Validation problems are shown whether or not the commit saved. On success, the saved
			// id is adopted, which binds a first save of an unopened canvas to its new row.
			Action<object?> applySave = _ =>
			{
				shell.Workflows.SetValidation(WorkflowDocumentMapper.ToIssues(result.Problems));
				if (result.Saved is { } saved)
				{
					openWorkflowId = saved.Id;
					openWorkflowDocument = document;
					shell.Workflows.StatusText = "Saved";
					return;
				}
				shell.Workflows.StatusText = result.Refusal ?? "Not saved.";
			};
			// This is the only handler that tolerates a null dispatcher, applying the result
			// inline.
			if (dispatcher is null)
				applySave(null);
			else
				dispatcher.Post(_ => applySave(null), null);
		}
		shell.Workflows.SaveRequested += () =>
		{
			work.Track(saveWorkflowAsync());
		};

		// `Retry` on a run row starts a new attempt of that run.
		async Task retryRunAsync(string runId)
		{
			// When result.Run is null the posted line shows an empty id, for example "retry →
			// (…)".
			var result = await scheduleService!.RetryAsync(runId, CancellationToken.None);
			dispatcher!.Post(_ =>
			{
				shell.Runs.Panel.Post(new RunOutputLine(RunOutputKind.Event,
					$"retry → {result.Run?.Id} ({result.Saved})"));
			}, null);
		}
		shell.Runs.Retry = runId => work.Track(retryRunAsync(runId));

		// Schedule editing: a new schedule, optionally preset to an agent, or an
		// existing one.
		void showScheduleDialog(ChatScheduleData? existing, string? forAgentId = null)
		{
			// Without a scene, no schedule dialog is shown.
			var dialogScene = shell.Scene;
			if (dialogScene is null)
				return;
			var editor = new ChatScheduleEditor();
			// The agent, project and runner lists are loaded synchronously each time the dialog
			// opens.
			var agentList = cache!.ListAgentsAsync(CancellationToken.None).GetAwaiter().GetResult();
			var projectList = cache.ListProjectsAsync(CancellationToken.None).GetAwaiter().GetResult();
			var runnerList = cache.ListRunnersAsync(CancellationToken.None).GetAwaiter().GetResult();
			editor.ShowAgents(agentList
				.Select(a => new ChatScheduleAgentOption(a.Id, a.Name)).ToList());
			// The first project option has a null id and stands for a standalone run.
			editor.ShowProjects(new[] { new ChatScheduleProjectOption(null, "No project — standalone run") }
				.Concat(projectList.Select(p => new ChatScheduleProjectOption(p.Id, p.Name))).ToList());
			editor.ShowRunners(runnerList
				.Select(r => new ChatAgentRunnerOption(r.Id, r.DisplayName, r.BaseUrl, null)).ToList());
			if (existing is not null)
				editor.Show(existing.Cadence, existing.TimeOfDay, existing.Mode, existing.ProjectId, existing.RunnerId);
			else if (forAgentId is not null)
			{
				// A preset agent id is looked up in the editor's agent options; no match leaves
				// the editor's default selection.
				var index = editor.AgentOptions.ToList().FindIndex(a => a.Id == forAgentId);
				if (index >= 0)
					editor.Agent.SelectedIndex = index;
			}
			var dialog = new Dialog { Title = existing is null
				? "Schedule a run"
				: "Schedule · " + existing.Name, TitleGlyph = IconGlyph.Calendar, Content = editor, Width = 640f };
			Button cancel = Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary });
			Button save = new() { Text = "Save" };
			// Saving is wired by ScheduleDialogWiring, which receives the tracker, the dialog's
			// Close and a schedule refresh callback.
			ScheduleDialogWiring.AttachSave(
				editor, save, existing, scheduleService, work, dialog.Close,
				_ => refreshSchedules());
			dialog.Buttons.Add(cancel);
			dialog.Buttons.Add(save);
			dialogScene.ShowDialog(dialog);
		}
		// Both shown callers pass no agent id, so the forAgentId preset path is not reached from
		// here.
		shell.Schedule.NewScheduleRequested += () => showScheduleDialog(null);
		shell.Schedule.EditRequested += schedule => showScheduleDialog(schedule);

		Func<KeyEvent, bool>? pageHook = e =>
		{
			// Chords without Control or Command return false and reach the focused control.
			if (((KeyModifiers)e.Modifiers & (KeyModifiers.Control | KeyModifiers.Command)) == 0)
				return false;
			if (e.Key == Key.F)
			{
				// Cmd/Ctrl+F opens the active pane's find bar.
				bench.ActivePane.OpenFind();
				return true;
			}
			// Z is handled only on the Workflows page. It returns true even when the history has
			// nothing to give, so the chord is always consumed there.
			if (e.Key == Key.Z && shell.CurrentPage == shell.WorkflowsPage)
			{
				// Canvas undo history — Cmd+Z / Cmd+Shift+Z walk graph snapshots.
				var snapshot = (e.Modifiers & KeyModifiers.Shift) != 0 ? workflowHistory.Redo() : workflowHistory.Undo();
				if (snapshot is not null)
					shell.Workflows.ReplaceGraph(WorkflowGraphSnapshot.Read(snapshot));
				return true;
			}
			return false;
		};
		// The scene offers its chords to the hook before the focused control sees them.
		scene.AcceleratorHandler = pageHook;
		return page;
	}
}
