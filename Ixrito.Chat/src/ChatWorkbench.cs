using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SkiaSharp;
using Ixrito;

namespace Ixrito.Chat;

/// <summary>
/// The chat as a library view: a sessions sidebar beside one chat pane, with
/// an optional second pane for a split conversation. Persistence and
/// disposal are host policy reached through callbacks; the workbench only
/// renders, so an app shell can host it without a storage backend.
/// </summary>
public class ChatWorkbench : Panel
{
    /// <summary>Below this width the panes side by side would be cramped, so a
    /// split conversation shows only the active pane.</summary>
    private const float FoldSplitBelow = 900f;
    /// <summary>Below this width the sidebar folds to a slim new-chat rail.</summary>
    private const float FoldSidebarBelow = 760f;

    /// <summary>The folded rail's width: the new-chat entry, nothing else.</summary>
    private const float RailWidth = 44f;

    private readonly Panel _sidebar;
    private readonly ComboBox _projectPicker;
    private readonly TextBox _search;
    private readonly Button _projectEdit;
    private readonly Button _newChat;
    private readonly Button _split;
    private readonly StackPanel _sessionRows;
    private readonly ScrollView _sessionScroll;
    private readonly SplitPane _panes;
    private ChatPanel? _second;
    private ChatPanel _active;
    private string? _firstSessionId, _secondSessionId;
    private string? _renamingId;
    private UiElement _paneHost;

    /// <summary>Width of the expanded sidebar; narrow windows fold it to a rail.</summary>
    [Description("Sidebar width when expanded; below 760 it folds to a rail regardless.")]
    public float SidebarWidth { get; set; } = 220;

    /// <summary>Shows the sessions sidebar; off leaves the panes full width.</summary>
    [Description("Hides the sessions sidebar entirely (the panes get the full width).")]
    public bool ShowSidebar { get; set; } = true;

    public ChatWorkbench()
    {
        _projectPicker = new ComboBox();
        _projectPicker.SelectionChanged += index =>
        {
            // Picker index 0 is "All chats", so project i sits at index i + 1; 0, a negative index
            // or one past the list all map to the null (All) scope.
            var id = index <= 0 || index > _projects.Count ? null : _projects[index - 1].Id;
            // Only a real change raises ProjectChanged and rebuilds rows, so programmatic
            // SelectedIndex writes that land on the current scope stay silent.
            if (id != ActiveProjectId)
            {
                ActiveProjectId = id;
                ProjectChanged?.Invoke(id);
                RebuildRows();
            }
        };
        _projectEdit = new Button
        {
            Text = "⚙",
            Variant = ButtonVariant.Ghost,
            Tooltip = "Project settings (memory, linked folders)",
        };
        _projectEdit.Clicked += () => ProjectEditRequested?.Invoke(ActiveProjectId);
        _search = new SearchBox { Placeholder = "Search chats…", FontSize = 11.5f };
        _search.TextChanged += query =>
        {
            // A blank or whitespace-only query restores the full list from the lister rather than
            // searching for spaces.
            if (query.Trim().Length == 0) RefreshSessions();
            else if (SessionSearcher != null)
            {
                _sessions.Clear();
                _sessions.AddRange(SessionSearcher(query));
                RebuildRows();
            }
        };
        _newChat = new Button
        {
            Text = "New chat",
            Glyph = IconGlyph.PlusBoldHalf,
            Variant = ButtonVariant.Primary,
            Tooltip = "Start a fresh conversation in the active pane",
        };
        _newChat.Clicked += NewChat;
        _split = new Button
        {
            Text = "Split",
            Glyph = IconGlyph.RowSplit3Half,
            Variant = ButtonVariant.Secondary,
            Tooltip = "A second conversation beside this one",
        };
        _split.Clicked += ToggleSplit;

        _sessionRows = new StackPanel { Spacing = 2, Padding = 6, AutoSize = true, StretchCross = true };
        _sessionScroll = new ScrollView { Content = _sessionRows };

        _sidebar = new Panel();
        _sidebar.Children.Add(_projectPicker);
        _sidebar.Children.Add(_projectEdit);
        _sidebar.Children.Add(_search);
        _sidebar.Children.Add(_newChat);
        _sidebar.Children.Add(_sessionScroll);
        _sidebar.Children.Add(_split);

        First = new ChatPanel();
        _active = First;
        _panes = new SplitPane();
        _paneHost = First;

        Children.Add(_sidebar);
        Children.Add(First);
    }

    private void Mount(UiElement host)
    {
        // Mounting the host already in place is a no-op, so Layout can call this every frame
        // without churning Children.
        if (ReferenceEquals(_paneHost, host)) return;
        Children.Remove(_paneHost);
        // Detaching the split host releases prior panes, so a pane going home to
        // the plain host is arranged (not restored by the split layout).
        if (host is not SplitPane) { _panes.First = null; _panes.Second = null; }
        // The incoming host is added after the old one is removed, so at most one pane host is
        // ever a child of the workbench.
        Children.Add(host);
        _paneHost = host;
    }

    public Func<IReadOnlyList<ChatSessionSummary>>? SessionLister { get; set; }
    public Func<string, IReadOnlyList<ChatMessage>?>? SessionLoader { get; set; }
    public Action<string, string>? SessionRenamer { get; set; }
    public Action<string>? SessionDeleter { get; set; }
    public Func<ChatPanel>? PanelFactory { get; set; }

    /// <summary>Fires when the active (or second) pane switches session, so
    /// the host can follow the pane's session id.</summary>
    public event Action<ChatPanel, string?>? PaneSessionChanged;

    /// <summary>Session search; when set, typing in the search box lists its
    /// results instead of the full session list.</summary>
    public Func<string, IReadOnlyList<ChatSessionSummary>>? SessionSearcher { get; set; }

    /// <summary>All projects, as (id, name) — the scope switcher's rows.</summary>
    public Func<IReadOnlyList<(string Id, string Name)>>? ProjectLister { get; set; }

    /// <summary>Fires when the user flips the scope (null = All chats).</summary>
    public event Action<string?>? ProjectChanged;

    /// <summary>The ⚙ affordance beside the scope switcher — the host opens its
    /// project editing surface (instructions, linked folders) for this project.</summary>
    public event Action<string?>? ProjectEditRequested;

    /// <summary>Raises the project-edit request, as the ⚙ button does.</summary>
    public void RaiseProjectEdit(string? id) => ProjectEditRequested?.Invoke(id);

    /// <summary>The active scope: only its own chats list. null = All chats.</summary>
    public string? ActiveProjectId { get; private set; }

    public ChatPanel First { get; }
    public ChatPanel? Second => _second;
    public ChatPanel ActivePane => _active;

    private readonly List<ChatSessionSummary> _sessions = [];
    private readonly List<(string Id, string Name)> _projects = [];

    /// <summary>Reloads the sidebar from the host's lister.</summary>
    public void RefreshSessions()
    {
        _sessions.Clear();
        if (SessionLister != null) _sessions.AddRange(SessionLister());
        _projects.Clear();
        if (ProjectLister != null) _projects.AddRange(ProjectLister());
        var wanted = ActiveProjectId;
        _projectPicker.Items.Clear();
        _projectPicker.Items.Add("All chats");
        _projectPicker.Items.AddRange(_projects.Select(p => p.Name));
        // FindIndex returns -1 for a project no longer listed, so index becomes 0 and the scope
        // drops to All; a project at list position 2 gives index 3.
        var index = wanted == null ? 0 : _projects.FindIndex(p => p.Id == wanted) + 1;
        _projectPicker.SelectedIndex = Math.Max(0, index); // a missing project falls back to All
        // This reset must follow the picker write, because a missing project would otherwise leave
        // the scope filtering on an id that no longer has a row.
        if (index <= 0) ActiveProjectId = null;
        RebuildRows();
    }

    public void NewChat()
    {
        _active.LoadTranscript(Array.Empty<ChatMessage>());
        SetPaneSession(_active, null);
    }

    public void OpenSession(string id)
    {
        var transcript = SessionLoader?.Invoke(id);
        // A null from the loader, or no loader at all, leaves the pane and its draft untouched.
        if (transcript == null) return;
        _active.LoadTranscript(transcript);
        SetPaneSession(_active, id);
    }

    public void DeleteSession(string id)
    {
        // The host deletes first; the list and panes are updated afterwards whatever the deleter
        // did.
        SessionDeleter?.Invoke(id);
        _sessions.RemoveAll(s => s.Id == id);
        // A pane showing the deleted session becomes a new chat, and its unsent text is kept under
        // the new-chat draft key.
        if (_firstSessionId == id) { First.LoadTranscript(Array.Empty<ChatMessage>()); SetPaneSession(First, null); }
        if (_secondSessionId == id && _second != null)
        { _second.LoadTranscript(Array.Empty<ChatMessage>()); SetPaneSession(_second, null); }
        RebuildRows();
    }

    public void RenameSession(string id, string title)
    {
        var index = _sessions.FindIndex(s => s.Id == id);
        // An unknown id or a blank title ends the call without leaving rename mode, so the edit
        // box stays in place.
        if (index < 0 || string.IsNullOrWhiteSpace(title)) return;
        _sessions[index] = _sessions[index] with { Title = title.Trim() };
        SessionRenamer?.Invoke(id, title.Trim());
        _renamingId = null;
        RebuildRows();
    }

    /// <summary>Names the session a pane's conversation was just stored under (its first message
    /// creates it), without reloading the pane: the draft and the streaming reply stay.</summary>
    public void AdoptSession(ChatPanel pane, string id)
    {
        if (SessionOf(pane) == id) return;
        if (ReferenceEquals(pane, First)) _firstSessionId = id;
        else _secondSessionId = id;
        PaneSessionChanged?.Invoke(pane, id);
        RefreshSessions();
    }

    /// <summary>Shows or hides the second, concurrently driven conversation.</summary>
    public void ToggleSplit()
    {
        if (_second == null)
        {
            // A null factory, or one that is not set, falls back to a plain ChatPanel.
            _second = PanelFactory?.Invoke() ?? new ChatPanel();
            _panes.Second = _second;
            _secondSessionId = null;
            _active = _second;
            // The new pane starts with no session, so the host is told it now holds a new chat.
            PaneSessionChanged?.Invoke(_second, null);
        }
        else
        {
            // Unsplitting drops the second pane with no draft save, so its unsent text is
            // discarded here.
            _panes.Second = null;
            _second = null;
            _secondSessionId = null;
            // Focus returns to First because the second pane no longer exists.
            _active = First;
        }
        _split.Text = _second == null ? "Split" : "Unsplit";
    }

    // Unsent text survives switching chats and switching away and back — a
    // half-written message is not disposable, and not the user's to keep track of.
    private readonly Dictionary<string, string> _drafts = new();

    /// <summary>The draft for a new (not yet stored) chat has no session id.</summary>
    private const string NewChatDraftKey = "\0new";

    /// <summary>
    /// A null session id maps to a key that begins with a NUL character, which keeps the new-chat
    /// draft apart from stored session ids.
    /// </summary>
    private static string DraftKey(string? sessionId) => sessionId ?? NewChatDraftKey;

    /// <summary>Points a pane at a session (or none for a new chat), preserving
    /// its draft when the pane later moves back to the session it was typing for.</summary>
    private void SetPaneSession(ChatPanel pane, string? id)
    {
        // The draft for the session being left must be saved before the session id changes, since
        // SessionOf reads the id this method is about to overwrite.
        var composer = pane.ComposerForTest;
        var leaving = DraftKey(SessionOf(pane));
        var draft = composer.Text;
        // A blank draft is removed rather than stored, so whitespace never comes back as a
        // restored draft.
        if (draft.Trim().Length > 0) _drafts[leaving] = draft;
        else _drafts.Remove(leaving);

        // Any pane other than First is treated as the second pane's slot.
        if (ReferenceEquals(pane, First)) _firstSessionId = id;
        else _secondSessionId = id;

        // The composer is cleared when nothing is saved for the new session, so one chat's text
        // never carries into another.
        composer.Text = _drafts.TryGetValue(DraftKey(id), out var restoring) ? restoring : "";
        PaneSessionChanged?.Invoke(pane, id);
        RebuildRows();
    }

    /// <summary>The draft a session was last typed but not sent for.</summary>
    public string DraftFor(string? sessionId)
    {
        // A draft still in a visible composer is newer than anything in the dictionary, so open
        // panes are checked first.
        var panes = Second == null ? new[] { First } : [First, Second];
        foreach (var pane in panes)
            if (SessionOf(pane) == sessionId) return pane.ComposerForTest.Text;
        return _drafts.TryGetValue(DraftKey(sessionId), out var draft) ? draft : "";
    }

    public string? SessionOf(ChatPanel pane) =>
        ReferenceEquals(pane, First) ? _firstSessionId : _secondSessionId;

    /// <summary>
    /// Marks the sidebar as needing a reread on the next frame — the host calls
    /// this when another window writes the shared database, since that raises
    /// no event in this window. Cheap enough to call whenever focus returns.
    /// </summary>
    public void RequestRefresh() => _refreshRequested = true;

    public Button NewChatForTest => _newChat;
    public Button SplitForTest => _split;
    public SplitPane PanesForTest => _panes;
    public TextBox SearchBoxForTest => _search;

    /// <summary>Moves keyboard focus to the session search box on the next layout.</summary>
    private bool _focusSidebarPending;

    private void ApplyPendingFocus()
    {
        // Focus waits until the workbench is in a scene; until then the request stays pending.
        if (!_focusSidebarPending || Scene == null) return;
        _focusSidebarPending = false;
        Scene.SetFocus(_search);
    }

    /// <summary>Switches the workbench to one project's scope, refreshing first if
    /// the project is new — so a conversation the project just created is in the
    /// list the moment the scope settles on it.</summary>
    public void ScopeToProject(string? projectId)
    {
        // A project not yet known is fetched first; otherwise FindIndex would miss it and the
        // scope would fall back to All.
        if (projectId != null && !_projects.Any(p => p.Id == projectId)) RefreshSessions();
        var index = projectId == null ? 0 : _projects.FindIndex(p => p.Id == projectId) + 1;
        // Writing SelectedIndex goes through the picker's SelectionChanged handler, which updates
        // ActiveProjectId and raises ProjectChanged.
        _projectPicker.SelectedIndex = index <= 0 ? 0 : index;
    }

    /// <summary>Moves keyboard focus to the session search box.</summary>
    public void FocusSidebar() => _focusSidebarPending = true;
    public IReadOnlyList<UiElement> SessionRowsForTest => [.. _sessionRows.Children];

    /// <summary>A session row's open/current state: (background fill, title colour).</summary>
    public (SKColor Background, SKColor Look) SessionRowLookForTest(string id)
    {
        var row = RowFor(id);
        return (row.BackgroundForTest, row.TitleColorForTest);
    }

    /// <summary>Session ids in the order the sidebar draws them.</summary>
    public IEnumerable<string> SessionOrderForTest =>
        _sessionRows.Children.OfType<SessionRow>().Select(r => r.SessionId);
    public SKColor? SessionRowHoverColorForTest(string id) => RowFor(id).HoverColorForTest;
    public bool SessionRowHoverUnderlineForTest(string id) => RowFor(id).HoverUnderlineForTest;

    /// <summary>A session row's affordance glyphs (rename, delete).</summary>
    public (IconGlyph Rename, IconGlyph Delete) SessionRowAffordanceGlyphsForTest(string id)
    {
        var row = RowFor(id);
        return (row.AffordanceGlyphsForTest.Rename, row.AffordanceGlyphsForTest.Delete);
    }

    /// <summary>A session row's affordance colours as (rename, delete) — each glyph
    /// lights on its own hover.</summary>
    public (SKColor Rename, SKColor Delete) SessionRowAffordanceColorsForTest(string id)
    {
        var row = RowFor(id);
        return (row.AffordanceColorsForTest.Rename, row.AffordanceColorsForTest.Delete);
    }
    /// <summary>A session row's affordance texts (rename, delete).</summary>
    public (string Rename, string Delete) SessionRowAffordanceTextForTest(string id)
    {
        var row = RowFor(id);
        return (row.AffordanceTextForTest.Rename, row.AffordanceTextForTest.Delete);
    }

    /// <summary>Each affordance button's own arranged seat (rename, delete).</summary>
    public (SKRect Rename, SKRect Delete) SessionRowAffordanceBoundsForTest(string id)
    {
        var row = RowFor(id);
        return (row.AffordanceBoundsForTest.Rename, row.AffordanceBoundsForTest.Delete);
    }

    private SessionRow RowFor(string id) =>
        _sessionRows.Children.OfType<SessionRow>().First(r => r.SessionId == id);

    private bool _sessionsLoaded;
    /// <summary>
    /// Marked volatile because RequestRefresh may be called from another thread and Update must see
    /// the flag.
    /// </summary>
    private volatile bool _refreshRequested;

    public override void Update(float deltaSeconds)
    {
        // The first Update loads the sidebar, so hosts can set their callbacks after construction
        // and before the first frame.
        if (!_sessionsLoaded || _refreshRequested)
        {
            _sessionsLoaded = true;
            _refreshRequested = false;
            RefreshSessions();
        }
        base.Update(deltaSeconds);
    }

    protected override void OnPointerDown(PointerEvent e)
    {
        ActivatePaneAt(e.Position);
        base.OnPointerDown(e);
    }

    /// <summary>
    /// Clicks that land on a child still pick the active pane, so typing in a composer makes its
    /// pane active.
    /// </summary>
    public override void OnDescendantPointerDown(PointerEvent e) => ActivatePaneAt(e.Position);

    private void ActivatePaneAt(SKPoint position)
    {
        // The second pane is tested first; a point in neither pane leaves the active pane as it
        // is.
        if (_second != null && _second.Bounds.Contains(position)) _active = _second;
        else if (First.Bounds.Contains(position)) _active = First;
    }

    private void RebuildRows()
    {
        _sessionRows.Children.Clear();
        // The empty message appears only when there are no sessions at all; a scope that filters
        // every session out leaves the list blank.
        if (_sessions.Count == 0)
        {
            _sessionRows.Children.Add(new TextBlock
            {
                Text = "No chats yet — your conversations save here automatically.",
                FontSize = 11.5f,
                Bounds = SKRect.Create(0, 0, 0, 48),
            });
            return;
        }
        foreach (var session in _sessions)
        {
            // A null scope lists every session, whatever its project.
            if (ActiveProjectId != null && session.ProjectId != ActiveProjectId) continue;
            if (session.Id == _renamingId)
            {
                var box = new TextBox { Text = session.Title, Bounds = SKRect.Create(0, 0, 0, 28), FontSize = 11.5f };
                // The id is copied into a local so the Submitted handler keeps this row's id.
                var id = session.Id;
                box.Submitted += text => RenameSession(id, text);
                _sessionRows.Children.Add(box);
                continue;
            }
            var row = new SessionRow(this, session);
            _sessionRows.Children.Add(row);
        }
    }

    internal void BeginRename(string id) { _renamingId = id; RebuildRows(); }

    public IReadOnlyList<ChatSessionSummary> SessionsForTest => _sessions;

    public void SearchForTest(string query) => _search.Text = query;

    public void SelectProjectForTest(string? id) =>
        _projectPicker.SelectedIndex = id == null ? 0 : _projects.FindIndex(p => p.Id == id) + 1;

    public IReadOnlyList<UiElement> RowsForTest => _sessionRows.Children;

    public bool SidebarIsRailForTest =>
        _sidebar.Bounds.Width <= RailWidth && _sidebar.Bounds.Width > 0;

    public SKRect SecondPaneBoundsForTest => _second?.Bounds ?? SKRect.Empty;

    /// <summary>A session row: title open on click, rename/delete on its
    /// affordance instead of crowding every row with the full command set.</summary>
    private sealed class SessionRow : Panel
    {
        public string SessionId { get; }
        private readonly HyperlinkButton _title;
        private readonly Button _rename, _delete;
        private readonly bool _open;

        /// <summary>Size of the per-row affordance glyphs.</summary>
        private const float AffordanceGlyphSize = 13;

        public SKColor BackgroundForTest => ResolveBackground(Theme.Current);

        public (SKColor Rename, SKColor Delete) AffordanceColorsForTest =>
            (_rename.TextColor.GetValueOrDefault(), _delete.TextColor.GetValueOrDefault());

        public (IconGlyph Rename, IconGlyph Delete) AffordanceGlyphsForTest =>
            (_rename.Glyph, _delete.Glyph);

        public (string Rename, string Delete) AffordanceTextForTest => (_rename.Text, _delete.Text);

        public (SKRect Rename, SKRect Delete) AffordanceBoundsForTest =>
            (_rename.Bounds, _delete.Bounds);

        public SKColor? HoverColorForTest => _title.HoverColor;
        public bool HoverUnderlineForTest => _title.HoverUnderline;

        /// <summary>Each affordance glyph lights on its own hover, is muted while the
        /// row is hovered, and is dimmest at rest.</summary>
        private void ApplyAffordanceRamp()
        {
            var theme = Theme.Current;
            SKColor For(Button glyph)
            {
                if (glyph.IsHovered) return theme.Color.Text;
                return RowHovered ? theme.Color.TextMuted : theme.Color.TextDisabled;
            }
            _rename.TextColor = For(_rename);
            _delete.TextColor = For(_delete);
        }

        public SKColor TitleColorForTest => _title.Color ?? Theme.Current.Color.Text;

        public SessionRow(ChatWorkbench owner, ChatSessionSummary session)
        {
            SessionId = session.Id;
            // A row is "open" only for the active pane's session; a session shown in the inactive
            // pane is drawn like any other row.
            _open = owner.SessionOf(owner.ActivePane) == session.Id;
            // Titles longer than 26 characters are cut to 26 plus an ellipsis, so "Quarterly
            // planning notes draft" shows as its first 26 characters followed by "…".
            var title = session.Title.Length <= 26 ? session.Title : session.Title[..26] + "…";
            _title = new HyperlinkButton
            {
                Text = title,
                FontSize = 11.5f,
                Color = _open ? Theme.Current.Color.AccentText : Theme.Current.Color.TextMuted,
                HoverColor = _open ? null : Theme.Current.Color.Text,
                HoverUnderline = false,
            };
            _title.Clicked += () => owner.OpenSession(session.Id);
            _rename = new Button
            {
                Glyph = IconGlyph.SquareEditDuotone,
                GlyphSize = AffordanceGlyphSize,
                Variant = ButtonVariant.Ghost,
                Tooltip = "Rename",
            };
            _rename.Clicked += () => owner.BeginRename(session.Id);
            _delete = new Button
            {
                Glyph = IconGlyph.CloseOutline27,
                GlyphSize = AffordanceGlyphSize,
                Variant = ButtonVariant.Ghost,
                Tooltip = "Delete",
            };
            _delete.Clicked += () => owner.DeleteSession(session.Id);
            CornerRadius = 6;
            Children.Add(_title);
            Children.Add(_rename);
            Children.Add(_delete);
        }

        private bool RowHovered => IsHovered || _title.IsHovered || _rename.IsHovered || _delete.IsHovered;

        /// <remarks>
        /// The open row takes the Surface step with no hover shift; other rows
        /// show a fill only while hovered.
        /// </remarks>
        protected override SKColor ResolveBackground(ThemeData theme)
        {
            if (!_open)
                return RowHovered ? theme.Color.ControlDisabled : SKColors.Transparent;
            return theme.Color.Surface;
        }

        public override void Layout()
        {
            // The open row reserves 60 px: 12 of inset plus two 24 px glyph seats. Closed rows
            // reserve 12, so their titles run almost to the edge.
            var affordanceWidth = _open ? 12 + 2 * 24 : 12; // open: two glyphs + edge inset
            _title.ArrangeExact(SKRect.Create(Bounds.Left + 6, Bounds.Top + 6, Math.Max(0, Bounds.Width - affordanceWidth), 16));
            if (_open)
            {
                // Only the open row shows its rename/delete glyphs.
                _rename.Glyph = IconGlyph.SquareEditDuotone;
                _delete.Glyph = IconGlyph.CloseOutline27;
                ApplyAffordanceRamp();
                // Rename sits at 54 px from the right edge and delete at 28, leaving a 2 px gap
                // between the seats and 4 px to the edge.
                _rename.ArrangeExact(SKRect.Create(Bounds.Right - 54, Bounds.Top + 2, 24, 24));
                _delete.ArrangeExact(SKRect.Create(Bounds.Right - 28, Bounds.Top + 2, 24, 24));
            }
            else
            {
                // Glyphs are cleared and the buttons collapsed to an empty rect, so a closed row
                // cannot be clicked to rename or delete.
                _rename.Glyph = IconGlyph.None;
                _delete.Glyph = IconGlyph.None;
                _rename.ArrangeExact(SKRect.Empty);
                _delete.ArrangeExact(SKRect.Empty);
            }
            base.Layout();
            // Each row fixes its own height at 28, whatever bounds it was given.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 28));
        }
    }

    public override void Layout()
    {
        // Pending focus is applied at the start of layout, after the scene has attached the
        // workbench.
        ApplyPendingFocus();
        // A narrow window folds the sidebar to a rail.
        var folded = Bounds.Width < FoldSidebarBelow;
        // Turning the sidebar off wins over folding, and a folded rail ignores SidebarWidth; at
        // 700 px wide with the sidebar on, the width is 44.
        var sidebarWidth = !ShowSidebar ? 0 : folded ? RailWidth : SidebarWidth;
        if (sidebarWidth > 0)
        {
            _sidebar.Arrange(SKRect.Create(Bounds.Left, Bounds.Top, sidebarWidth, Bounds.Height));
            if (folded)
            {
                _projectPicker.ArrangeExact(SKRect.Empty);
                _projectEdit.ArrangeExact(SKRect.Empty);
                _search.ArrangeExact(SKRect.Empty);
                // The rail keeps only an untitled new-chat button; the wide layout puts the "New
                // chat" label back.
                _newChat.Text = ""; _newChat.ArrangeExact(SKRect.Create(Bounds.Left + 8, Bounds.Top + 10, sidebarWidth - 16, 32));
                _sessionScroll.Arrange(SKRect.Empty);
                _split.ArrangeExact(SKRect.Empty);
            }
            else
            {
                // The gear gets space only when someone listens for project edits, and the picker
                // widens to fill the gap when nobody does.
                var gear = ProjectEditRequested != null ? 30 : 0;
                _projectPicker.ArrangeExact(SKRect.Create(Bounds.Left + 8, Bounds.Top + 10, sidebarWidth - 16 - gear, 30));
                _projectEdit.ArrangeExact(gear > 0 ? SKRect.Create(Bounds.Left + sidebarWidth - 8 - 26, Bounds.Top + 12, 26, 26) : SKRect.Empty);
                _newChat.Text = "New chat"; _newChat.ArrangeExact(SKRect.Create(Bounds.Left + 8, Bounds.Top + 48, sidebarWidth - 16, 32));
                _search.ArrangeExact(SKRect.Create(Bounds.Left + 8, Bounds.Top + 86, sidebarWidth - 16, 28));
                // The list starts at 120 and keeps 48 px clear at the bottom for the Split button,
                // with its height clamped at 0 for short windows.
                _sessionScroll.Arrange(SKRect.Create(Bounds.Left, Bounds.Top + 120, sidebarWidth, Math.Max(0, Bounds.Height - 120 - 48)));
                _split.ArrangeExact(SKRect.Create(Bounds.Left + 8, Bounds.Bottom - 40, sidebarWidth - 16, 32));
            }
        }
        else
        {
            _sidebar.Arrange(SKRect.Empty);
            _projectPicker.ArrangeExact(SKRect.Empty);
            _search.ArrangeExact(SKRect.Empty);
            _projectEdit.ArrangeExact(SKRect.Empty);
            _newChat.ArrangeExact(SKRect.Empty);
            _sessionScroll.Arrange(SKRect.Empty);
            _split.ArrangeExact(SKRect.Empty);
        }

        // The panes take whatever width the sidebar leaves, clamped so a window narrower than the
        // sidebar gives zero rather than a negative width.
        var panesBounds = SKRect.Create(Bounds.Left + sidebarWidth, Bounds.Top, Math.Max(0, Bounds.Width - sidebarWidth), Bounds.Height);
        if (_second == null) Mount(First);
        else if (Bounds.Width < FoldSplitBelow)
        {
            // Too narrow to share the width: show the active conversation alone,
            // hiding the other host's panes (its layout is not run).
            var shown = ReferenceEquals(_active, _second) ? _second : First;
            var hidden = ReferenceEquals(shown, First) ? (UiElement)_second : First;
            Mount(shown);
            // The hidden pane's bounds are zeroed, so the position checks in ActivatePaneAt cannot
            // match it while it is off screen.
            hidden.Bounds = SKRect.Empty;
        }
        else
        {
            Mount(_panes);
            // Panes are reassigned on every wide layout, since Mount clears them whenever a plain
            // host takes over.
            _panes.First = First;
            _panes.Second = _second;
        }
        _paneHost.Arrange(panesBounds);

        base.Layout();
    }

}
