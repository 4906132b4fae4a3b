/*
 * Drives the Workflows page and the skills section of the settings page: it lists, opens, renames,
 * duplicates, deletes, saves and runs stored workflows, and creates, edits and removes skill
 * folders under the skills root. The open workflow lives in openWorkflowId (null for an unsaved
 * draft) and openWorkflowDocument, which saving, running and deleting read or reset. Store writes
 * run as tasks handed to work.Track, and their results come back through dispatcher.Post before
 * they touch the shell, while listing and opening block on the store. Successful changes end with
 * RefreshWorkflowLibrary, so the library's selection follows openWorkflowId.
 */
using Ixrito.Chat.Agents;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using Ixrito.Workflows;
using Ixrito.Workflows.Ui;

namespace Ixrito.Chat.Composition;

internal static partial class ChatAppComposition
{
    private sealed partial class AppWiring
    {
        // ---- the workflow library ------------------------------------------------------------

        /// <summary>The library lists every stored workflow by name; the open one shows selected.</summary>
        internal void RefreshWorkflowLibrary()
        {
            // Blocks on the store's list, since this is called from synchronous handlers and from
            // inside posted callbacks.
            var workflows = workflowService.ListAsync(CancellationToken.None).GetAwaiter().GetResult();
            // An unsaved draft has a null id, so no stored row matches it and none shows selected.
            shell.Workflows.Library.SelectedId = openWorkflowId;
            // Rows sort by name ignoring case, so "alpha" comes before "Beta".
            shell.Workflows.Library.SetRows(workflows
                .OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase)
                .Select(w => new WorkflowLibraryRow(w.Id, w.Name, NodeCount(w)))
                .ToList());
        }

        private static int NodeCount(WorkflowData workflow)
        {
            // A document that fails to parse shows zero nodes instead of breaking the whole
            // listing.
            try { return WorkflowJson.Deserialize(workflow.Document).Nodes.Count; }
            catch (Exception) { return 0; }
        }

        /// <summary>Opens a stored workflow on the canvas, or (no id) a new, unsaved one named
        /// <paramref name="name"/>. An unreadable document leaves the open one where it is.</summary>
        internal void OpenWorkflow(string? id, string? name)
        {
            var workflows = shell.Workflows;
            WorkflowDocument document;
            if (id is null)
            {
                // With no id the canvas starts empty under the given name, or "Untitled workflow"
                // when none is passed.
                document = new WorkflowDocument { Name = name ?? "Untitled workflow" };
            }
            else if (workflowService.OpenAsync(id, CancellationToken.None).GetAwaiter().GetResult() is { } opened)
            {
                document = opened;
            }
            else
            {
                // A null from the store stops here, before any shared state changes, so the canvas
                // keeps what it had.
                workflows.StatusText = "That workflow could not be opened — its document is unreadable.";
                return;
            }
            // A null id here marks the draft as unsaved, which makes the next save create a row
            // rather than commit one.
            openWorkflowId = id;
            openWorkflowDocument = document;
            workflows.NothingOpen = false;
            workflows.WorkflowDescription = document.Description;
            workflows.SetGraph(WorkflowDocumentMapper.ToGraph(document), document.Name);
            workflows.RunPane.SetInputs(WorkflowDocumentMapper.ToInputFields(document));
            // Only a new draft gets a status line; a stored workflow clears whatever an earlier
            // action left there.
            workflows.StatusText = id is null ? "New — not saved yet" : "";
            // Undo restarts from the opened graph, so it never walks back into another workflow.
            workflowHistory.Init(WorkflowGraphSnapshot.Write(workflows.Canvas.Graph));
            // Validation and the library refresh run after the graph is set, so both see the newly
            // opened workflow.
            ValidateWorkflow();
            RefreshWorkflowLibrary();
        }

        /// <summary>The library row menu: rename, duplicate or delete.</summary>
        internal void WorkflowRowAction(string id, WorkflowRowAction action)
        {
            // Any other action value falls through and does nothing.
            switch (action)
            {
                case Ixrito.Chat.WorkflowRowAction.Rename:
                    RenameWorkflow(id);
                    return;
                case Ixrito.Chat.WorkflowRowAction.Duplicate:
                    // Duplicate needs no confirmation, so it goes straight to a tracked task;
                    // rename and delete first show a dialog.
                    work.Track(DuplicateWorkflowAsync(id));
                    return;
                case Ixrito.Chat.WorkflowRowAction.Delete:
                    DeleteWorkflow(id);
                    return;
            }
        }

        private void RenameWorkflow(string id)
        {
            var scene = shell.Scene;
            var existing = workflowService.ListAsync(CancellationToken.None).GetAwaiter().GetResult().FirstOrDefault(w => w.Id == id);
            // Without a scene to show the dialog on, or when the row has gone, the rename is
            // dropped silently.
            if (scene is null || existing is null) return;
            var name = new TextBox { AutoSize = true, Text = existing.Name };
            var dialog = new Dialog { Title = "Rename workflow", Content = name, Width = 420f };
            var rename = new Button { Text = "Rename" };
            rename.Clicked += () =>
            {
                // The name is trimmed here; a name that trims to empty is ignored by
                // RenameWorkflowAsync.
                work.Track(RenameWorkflowAsync(id, name.Text.Trim()));
                dialog.Close();
            };
            dialog.Buttons.Add(Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary }));
            dialog.Buttons.Add(rename);
            scene.ShowDialog(dialog);
        }

        private async Task RenameWorkflowAsync(string id, string name)
        {
            // A blank name renames nothing.
            if (name.Length == 0) return;
            // Renaming reads the stored document afresh, so unsaved edits on the canvas are
            // neither saved nor lost by it.
            var document = await workflowService.OpenAsync(id, CancellationToken.None).ConfigureAwait(false);
            if (document is null) return;
            document.Name = name;
            // A result with no Saved document is a refusal, and its reason is shown in place of
            // "Renamed."
            var result = await workflowService.CommitAsync(id, document, CancellationToken.None).ConfigureAwait(false);
            dispatcher.Post(_ =>
            {
                if (result.Saved is null)
                {
                    shell.Workflows.StatusText = result.Refusal ?? "Not renamed.";
                    return;
                }
                // Only the title on the canvas changes, and only when the renamed workflow is the
                // one open.
                if (openWorkflowId == id) shell.Workflows.DocumentName = name;
                shell.Workflows.StatusText = "Renamed.";
                RefreshWorkflowLibrary();
            }, null);
        }

        private async Task DuplicateWorkflowAsync(string id)
        {
            var original = await workflowService.OpenAsync(id, CancellationToken.None).ConfigureAwait(false);
            if (original is null) return;
            // The name gets " copy" appended, so duplicating "Plan" gives "Plan copy", and
            // duplicating that gives "Plan copy copy".
            original.Name += " copy";
            // A null id stores a new row rather than overwriting the source.
            var copy = await workflowService.CommitAsync(null, original, CancellationToken.None).ConfigureAwait(false);
            dispatcher.Post(_ =>
            {
                RefreshWorkflowLibrary();
                // A successful copy replaces whatever was open on the canvas, including unsaved
                // edits.
                if (copy.Saved is { } saved) OpenWorkflow(saved.Id, null);
                else shell.Workflows.StatusText = copy.Refusal ?? "Not duplicated.";
            }, null);
        }

        /// <summary>Deletes a workflow after saying what else depends on it.</summary>
        private void DeleteWorkflow(string id)
        {
            var scene = shell.Scene;
            var workflows = workflowService.ListAsync(CancellationToken.None).GetAwaiter().GetResult();
            var target = workflows.FirstOrDefault(w => w.Id == id);
            if (scene is null || target is null) return;
            // Sub-workflow steps name their target by name, so the referrers are the documents that do.
            var referrers = workflows.Where(w => w.Id != id && w.Document.Contains($"\"{target.Name}\"", StringComparison.Ordinal))
                .Select(w => w.Name).ToList();
            // Runs are linked by WorkflowId, so deleting keeps them and only their chip changes.
            var linked = cache.ListRunsAsync().GetAwaiter().GetResult().Count(r => r.WorkflowId == id);
            var impact = new List<string>();
            if (linked > 0)
                impact.Add($"{linked} run{(linked == 1 ? "" : "s")} keep their history — the workflow chip reads \"deleted\".");
            if (referrers.Count > 0)
                impact.Add($"{string.Join(", ", referrers)} may reference this as a sub-workflow and will fail validation until re-pointed.");
            if (impact.Count == 0) impact.Add("Nothing else references it.");
            // Button indexes follow the labels passed last: 0 is Cancel and 1 is Delete, so only
            // Delete proceeds.
            MessageBox.Show(scene, $"Delete “{target.Name}”?", string.Join("\n\n", impact), index =>
            {
                if (index != 1) return;
                work.Track(DeleteWorkflowAsync(id));
            }, "Cancel", "Delete");
        }

        private async Task DeleteWorkflowAsync(string id)
        {
            await workflowService.DeleteAsync(id, CancellationToken.None).ConfigureAwait(false);
            dispatcher.Post(_ =>
            {
                // Deleting the open workflow empties the canvas state, so a later save cannot
                // commit to the removed id.
                if (openWorkflowId == id)
                {
                    openWorkflowId = null;
                    openWorkflowDocument = null;
                    shell.Workflows.NothingOpen = true;
                }
                RefreshWorkflowLibrary();
            }, null);
        }

        /// <summary>Save commits the canvas to its library row (a new row the first time) and shows the problems.</summary>
        internal void SaveWorkflow()
        {
            // With nothing open there is no canvas to save.
            if (shell.Workflows.NothingOpen) return;
            work.Track(SaveWorkflowAsync());
        }

        private async Task SaveWorkflowAsync()
        {
            // The document is rebuilt from the canvas graph and current title, with the last
            // opened or saved document passed in alongside them.
            var document = WorkflowDocumentMapper.ToDocument(shell.Workflows.Canvas.Graph, shell.Workflows.DocumentName, openWorkflowDocument);
            // An unsaved draft is created as a new row; after that openWorkflowId holds the row's
            // id and later saves commit to it.
            var result = openWorkflowId is null
                ? await workflowService.CreateAsync(document, CancellationToken.None).ConfigureAwait(false)
                : await workflowService.CommitAsync(openWorkflowId, document, CancellationToken.None).ConfigureAwait(false);
            dispatcher.Post(_ =>
            {
                // Problems show whether or not the save went through.
                shell.Workflows.SetValidation(WorkflowDocumentMapper.ToIssues(result.Problems));
                if (result.Saved is { } saved)
                {
                    // Adopting the saved id turns a first save's draft into a stored workflow for
                    // every later save.
                    openWorkflowId = saved.Id;
                    openWorkflowDocument = document;
                    shell.Workflows.StatusText = "Saved";
                    // A first save stores the draft as it stands; its problems show until fixed,
                    // and the next save is refused while any is an error.
                    ValidateWorkflow();
                    RefreshWorkflowLibrary();
                    return;
                }
                // A refusal leaves openWorkflowId and the document as they were, so the user can
                // fix and save again.
                shell.Workflows.StatusText = result.Refusal ?? "Not saved.";
            }, null);
        }

        // ---- running the canvas --------------------------------------------------------------

        /// <summary>Runs the canvas as it stands, streaming its steps into the run pane, the
        /// events and the canvas, and its approval gates into the approval card.</summary>
        internal void RunWorkflow()
        {
            var workflows = shell.Workflows;
            if (workflows.NothingOpen) return;
            // The run pane's own objection, if it has one, is shown and nothing starts.
            if (workflows.RunPane.StartRefusal is { } refusal)
            {
                workflows.RunPane.ShowRefusal(refusal);
                return;
            }
            var document = WorkflowDocumentMapper.ToDocument(workflows.Canvas.Graph, workflows.DocumentName, openWorkflowDocument);
            // The plan check comes first; the capability check runs only when the plan passes, and
            // either refusal stops the run.
            if ((WorkflowRun.PlanRefusal(document, panel.Mode) ?? WorkflowRun.CapabilityRefusal(document)) is { } cannot)
            {
                workflows.RunPane.ShowRefusal(cannot);
                return;
            }
            // A new run stops the one in flight, so one canvas run streams at a time.
            workflowRun?.Cancel();
            workflowRun = new CancellationTokenSource();
            // Input values are read before BeginRun resets the pane.
            var inputs = workflows.RunPane.Values;
            workflows.RunPane.BeginRun(workflows.DocumentName);
            // The recorder is tagged with the bench's active project, so the stored run belongs to
            // that project.
            var surface = new WorkflowSurfaceSink(workflows, new WorkflowRunRecorder(cache) { ProjectId = bench.ActiveProjectId });
            // Agents, tools and model come from the shared factory, the knowledge tools and the
            // active pane, the same pane whose mode was checked above.
            var run = new WorkflowRun(document, new WorkflowBuildContext(workflowAgents, KnowledgeTools(null), panel.Model), surface)
            {
                // An unsaved draft runs with an empty workflow id.
                WorkflowId = openWorkflowId ?? "",
                Mode = panel.Mode,
                Inputs = inputs,
            };
            // Inputs {topic: cats, depth: 2} open the run as "topic: cats\ndepth: 2"; with no
            // inputs the message is "Run the workflow."
            work.Track(RunCanvasAsync(run, surface, ComposeRunInput(inputs), panel.Model, workflowRun.Token));
        }

        /// <summary>The run's opening message: the inputs, one per line.</summary>
        private static string ComposeRunInput(IReadOnlyDictionary<string, string> inputs) =>
            inputs.Count == 0 ? "Run the workflow." : string.Join("\n", inputs.Select(i => $"{i.Key}: {i.Value}"));

        private async Task RunCanvasAsync(WorkflowRun run, WorkflowSurfaceSink surface, string input, string model, CancellationToken ct)
        {
            var pane = shell.Workflows.RunPane;
            bool stopped = false, failed = false;
            try
            {
                // The whole run is driven by one request holding a single user message.
                await foreach (var delta in run.StreamAsync(new ChatRequest(model, [new ChatMessage(ChatRole.User, input)]), ct).ConfigureAwait(false))
                {
                    // Only non-empty text deltas reach the events list, each as a status event.
                    if (delta.TextDelta is { Length: > 0 } text)
                        pane.PostEvent(new WorkflowTraceEvent(WorkflowTraceKind.Status, "", text));
                    if (delta.Approval is { } gate)
                    {
                        // "Title: body" questions split into the card's title and body.
                        var index = gate.Question.IndexOf(": ", StringComparison.Ordinal);
                        // "Deploy: push to prod?" finds ": " at index 6, giving title "Deploy" and
                        // body "push to prod?"; a question with no ": ", or one starting with it,
                        // gets title "Approval" and the whole question as body.
                        pane.PostApproval(index > 0 ? gate.Question[..index] : "Approval", gate,
                            index > 0 ? gate.Question[(index + 2)..] : gate.Question);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Every cancellation counts as a stop, including one caused by starting a newer
                // run.
                stopped = true;
            }
            catch (Exception e)
            {
                // Any other failure is shown in the events list and ends the run as failed instead
                // of escaping the tracked task.
                pane.PostEvent(new WorkflowTraceEvent(WorkflowTraceKind.Note, "", e.Message));
                failed = true;
            }
            // The sink's own end report wins; without one the run is ok only if it was neither
            // stopped nor failed.
            var ok = surface.Ended is { } ended ? ended.ok : !stopped && !failed;
            var outcome = surface.Ended?.outcome;
            dispatcher.Post(_ =>
            {
                // The run pane is closed out even when the stream ended by exception.
                pane.EndRun(ok, stopped, outcome);
                // The Runs page refreshes only while it is the page on screen.
                if (shell.CurrentPage == shell.RunsPage) RefreshRuns();
            }, null);
        }

        internal static JsonValidation ValidateRunJson(string text)
        {
            try
            {
                // Only whether the text parses matters; the parsed document is disposed at once,
                // and any JsonException marks the text invalid.
                using var _ = System.Text.Json.JsonDocument.Parse(text);
                return new JsonValidation(true, 0);
            }
            catch (System.Text.Json.JsonException)
            {
                return new JsonValidation(false, 1);
            }
        }

        // ---- skills --------------------------------------------------------------------------

        /// <summary>The skills page reads the skills root again.</summary>
        internal void RefreshSkills()
        {
            // Only the one skills root is scanned.
            var scan = SkillCatalog.Scan(new[] { skillsRoot });
            settingsView.Skills.SetSkills(scan.Skills, skillsRoot);
        }

        internal void NewSkill()
        {
            var scene = shell.Scene;
            if (scene is null) return;
            // The dialog checks names with ValidateSkillName, so the same rules guard the Create
            // button.
            var body = new SkillNewDialogBody(skillsRoot) { NameValidator = ValidateSkillName };
            var dialog = new Dialog { Title = "New skill", Content = body, Width = 500f };
            var create = new Button { Text = "Create skill" };
            create.Clicked += () =>
            {
                var name = body.SkillName;
                // The body shows why a name is refused; Create does nothing until it is valid.
                if (!body.IsValid) return;
                // The folder is named after the skill and holds one skill file with the name and
                // description and every other part empty.
                var folder = Path.Combine(skillsRoot, name);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, SkillFiles.FileName),
                    SkillFiles.Compose(new SkillDraft(name, body.Description, "", "", "")));
                dialog.Close();
                // The skills list refreshes after the dialog closes, so the new skill shows at
                // once.
                RefreshSkills();
            };
            dialog.Buttons.Add(Dismiss(dialog, new Button { Text = "Cancel", Variant = ButtonVariant.Secondary }));
            dialog.Buttons.Add(create);
            scene.ShowDialog(dialog);
        }

        /// <summary>Null when <paramref name="name"/> can be a new skill's folder, else why not.</summary>
        internal string? ValidateSkillName(string name)
        {
            // The rules in order: "" is refused, 65 characters are refused, "My_Skill" is refused
            // for case and underscore, and "my-skill" passes unless its folder already exists.
            if (name.Length == 0) return "A skill needs a name.";
            if (name.Length > 64) return "At most 64 characters.";
            if (!name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-'))
                return "Lower-case letters, digits and hyphens only.";
            if (Directory.Exists(Path.Combine(skillsRoot, name))) return $"'{name}' already exists.";
            return null;
        }

        internal void OpenSkill(SkillEntry skill)
        {
            var path = Path.Combine(skill.FolderPath, SkillFiles.FileName);
            // A missing skill file reads as empty text.
            var text = File.Exists(path) ? File.ReadAllText(path) : "";
            var (name, description) = SkillFiles.ReadFrontmatter(path);
            // The body is what follows the frontmatter's closing line.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var close = Array.FindIndex(lines, 1, l => l.Trim() == "---");
            // For "---", "name: x", "---", "Hello" the close is at 2 and the body is "Hello"; with
            // no closing line the whole text is the body.
            var body = close > 0 ? string.Join("\n", lines.Skip(close + 1)).Trim() : text;
            settingsView.Skills.ShowEditor(skill, new SkillDraft(name, description, "", "", body));
        }

        internal void SaveSkill(SkillEntry skill, SkillDraft draft)
        {
            // Read-only skills are never written.
            if (skill.ReadOnly) return;
            File.WriteAllText(Path.Combine(skill.FolderPath, SkillFiles.FileName), SkillFiles.Compose(draft));
            RefreshSkills();
            settingsView.Skills.ShowLibrary();
        }

        internal void DeleteSkill(SkillEntry skill)
        {
            var scene = shell.Scene;
            // Read-only skills and ones without a folder cannot be removed, and nothing happens
            // without a scene.
            if (scene is null || skill.ReadOnly || skill.FolderPath is null) return;
            MessageBox.Show(scene, $"Remove '{skill.Name}'?",
                $"The folder {skill.FolderPath} and everything in it is deleted. Agents that use the skill lose it.",
                index =>
                {
                    if (index != 1) return;
                    // The folder and everything in it is deleted, matching what the prompt warned.
                    Directory.Delete(skill.FolderPath, recursive: true);
                    RefreshSkills();
                    settingsView.Skills.ShowLibrary();
                }, "Cancel", "Remove skill");
        }
    }
}
