using Ixrito.Application;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Composition;

/// <summary>
/// Wires the Home page. It is only ever the editor's <em>scope lens</em>:
/// typing happens here, but where it runs is always decided on the chat page — the same
/// project list and the same chip card. A draft made here inherits those values, exactly
/// as "New chat" already does, by reusing the chat page's own new-draft path.
/// </summary>
public sealed class HomeWiring(
    ChatAppShell shell,
    HomeService home,
    RunService runs,
    IChatStore store,
    PendingWork work,
    FrameDispatcher dispatcher,
    Func<ChatSettingsData> settings,
    DateTime? awaySince,
    HomeRoutes routes)
{
    private ChatHomePage Page => shell.Home;
    private ChatWorkbench Bench => shell.Bench;

    /// <summary>
    /// The agent the home chip is showing. Mirrors what the workbench keeps for a new
    /// session. Already-hydrated chat rows never follow it.
    /// </summary>
    public string? ChipAgentId { get; private set; }

    /// <summary>
    /// Subscribes every page event once; calling this twice would run each handler twice, so it
    /// belongs to one-time setup.
    /// </summary>
    public void Attach()
    {
        // The attach control is inside the editor; only the page knows its anchor.
        // Picked attachments wait here until a send can hand them across. A draft chat
        // session does not exist yet, so folding them in at pick time would silently lose
        // them the moment the user clicks a project (which opens a different draft).
        Page.AttachRequested += () =>
        {
            // A null pick means the dialog was cancelled, so the draft list and its count are left
            // as they were.
            var picked = AttachmentPicker.Pick(Page.Scene?.FileDialogs);
            if (picked is null)
            {
                return;
            }

            _draftAttachments.Add(picked);
            // The page only shows a count, so the list here stays the only record of what was
            // picked.
            Page.ShowAttachments(_draftAttachments.Count);
        };
        Page.Submitted += Send;

        Page.ProbeRequested += () =>
        {
            // Drop the remote identity too, otherwise the sync loop keeps quietly
            // reconnecting to it behind the user's back (Spark status bug).
            routes.ForgetRemote();
            Page.EndpointLabel = HomeService.EndpointLabel(settings());
        };
        Page.SetUpRunnerRequested += () => routes.ShowSettings(ChatSettingsCategory.Runner);
        Page.AllRunsRequested += () =>
        {
            // From Home the user means "see everything", not "see what last matched".
            shell.Runs.ClearFilters();
            routes.ShowRuns();
        };
        // Tracked rather than awaited, so the click handler returns at once and the stop finishes
        // in the background.
        Page.StopRequested += runId => work.Track(StopAsync(runId));

        // Snapshot, not a lookup: the wiring calls this once per keystroke. Workbench.Sorted
        // is cached inside a pane, so this is a field read.
        Page.ModelLister = () => Bench.ActivePane.KnownModels;

        // No filter to seed: the two kinds of check row are already disjoint, so
        // nothing here resets anything else.
        Page.LinkFoldersRequested += () =>
        {
            var id = Page.ScopedProjectId;
            if (id is not null)
            {
                Bench.RaiseProjectEdit(id);
            }
        };

        Page.AllChatsRequested += () =>
        {
            routes.ShowChats();
            routes.FocusChatList();
        };
        Page.SessionRequested += sessionId =>
        {
            Bench.OpenSession(sessionId);
            routes.ShowChats();
        };
        Page.ProjectRequested += projectId =>
        {
            // The filter, not the open draft: a draft for a project that already has
            // sessions must inherit the filter, and the filter alone decides that.
            Bench.ScopeToProject(projectId);
            routes.ShowChats();
        };
        Page.ManageProjectsRequested += routes.ShowProjects;
        Page.AgentsLibraryRequested += routes.ShowAgents;
        Page.NewAgentRequested += () => routes.OpenAgentEditor(null);
        Page.AgentChipSelected += agentId =>
        {
            ChipAgentId = agentId;
            // Blocks the UI thread until the label lookup completes, so a slow store stalls the
            // page for that long.
            Page.AgentLabel = home.AgentLabelAsync(agentId).GetAwaiter().GetResult();
        };
        Page.SettingsRequested += () => routes.ShowSettings(null);
    }

    public void Refresh()
    {
        // Dropdown labels, not rows. Home deliberately has no model list of its own.
        Page.ModelLabel = HomeService.ModelCaption(settings().Accounts, Bench.First.Model);

        // The win32 scene needs a bookmark to act on (Bookmark → Args in Specs). These are
        // not rows, so they do not get one; they degrade quietly instead.
        Page.ProjectLabel = "No project";
        Page.HasRunner = false;
        // Away runs before columns, matching the order used after a stop.
        RefreshAway();
        RefreshColumns();
    }

    /// <summary>
    /// Starts a new chat from what was typed here, carrying over the scoped project,
    /// agent, model and any attachments picked so far.
    /// </summary>
    private void Send(string text)
    {
        // Same rule every row path obeys. It needs its own line here: Home is the one
        // caller of NewChat that sends straight away, so nothing else would notice the
        // chip and the project filter disagreeing.
        if (Page.ScopedProjectId != Bench.ActiveProjectId)
        {
            // Runs before NewChat so the new draft picks up this project filter; scoping
            // afterwards would leave the draft on the old one.
            Bench.ScopeToProject(Page.ScopedProjectId);
        }

        // Home deliberately neither owns nor mirrors a persona picker: the chat page's
        // chip is the one editor, so a second list here could only ever disagree with it.
        Bench.NewChat();

        // Before the model below, because picking the agent may place it on the specific
        // account that already serves it. Done after, the explicit model wins on the
        // same line, and the agent's pinned placement only survives as far as
        // EffectiveAccount's own rule reaches.
        if (Page.ScopedAgentId is { } scopedAgent)
        {
            // An agent id that is no longer in the store arrives here as null.
            routes.SelectAgent(store.ListAgentsAsync().GetAwaiter().GetResult().FirstOrDefault(a => a.Id == scopedAgent));
        }
        if (HomeService.ExplicitModel(Page.ModelLabel) is { } model)
        {
            // Applied only when the label names a specific model; otherwise the draft keeps
            // whatever model the new chat chose.
            Bench.ActivePane.Model = model;
        }

        routes.ShowChats();
        // Attachments are delivered before the send so they travel with the first message; the
        // list is then cleared so the next draft starts empty.
        foreach (var picked in _draftAttachments)
        {
            AttachmentPicker.DeliverTo(Bench.First, picked);
        }
        _draftAttachments.Clear();
        Page.ShowAttachments(0);
        Bench.First.Send(text);
    }

    private async Task StopAsync(string runId)
    {
        var stopped = await runs.StopAsync(runId);
        // Posted back through the dispatcher because the rest of this method may resume off the UI
        // thread, and page updates must run on it.
        dispatcher.Post(_ =>
        {
            // The away line only moves when something was actually flagged as away.
            if (stopped)
            {
                RefreshAway();
            }
            RefreshColumns();
        }, null);
    }

    private void RefreshColumns()
    {
        // All three lists come from one fetch, so they describe the same moment.
        var columns = home.ColumnsAsync().GetAwaiter().GetResult();

        // Three independent lists, not one: the client draws them separately.
        Page.ShowPickUp(columns.PickUp.Select(s => new ChatHomeSessionRow(s.Id, s.Title, s.Detail)).ToList());
        Page.ShowProjectList(columns.Projects.Select(p => new ChatHomeProjectRow(p.Id, p.Name, p.Detail)).ToList());
        Page.ShowAgentChips(columns.Agents.Select(a => new ChatHomeAgentChip(a.Id, a.Name)).ToList());

        // One call, not two: a project picked before a reload must still be findable.
        Page.ShowScopeOptions(
            columns.Projects.Select(p => (p.Id, p.Name)).ToList(),
            columns.Agents.Select(a => (a.Id, a.Name)).ToList());

        // The chip's persisted id is what the session gets; the label is what it shows.
        Page.AgentLabel = columns.AgentLabel(ChipAgentId);
    }

    private void RefreshAway()
    {
        var away = home.AwayAsync(awaySince).GetAwaiter().GetResult();
        var now = DateTime.UtcNow;
        // One timestamp is taken for every row, so all elapsed times in the strip are measured
        // against the same instant.
        Page.ShowAwayRuns(away.Runs.Select(r => RunRows.Map(r, away.Lookups, now)).ToList(), away.Line);
    }

    /// <summary>
    /// Picked but not yet on a session. A draft has no session to attach to until the
    /// first send creates one, so this is handed across at that point: together with the
    /// project and agent already being copied by <see cref="PaneHostBuilder.NewDraft"/>,
    /// the whole of what Home is for ends up on one ordinary editable session.
    /// </summary>
    private readonly List<AttachmentPicker.Picked> _draftAttachments = [];

}
