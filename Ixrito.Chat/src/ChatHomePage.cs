using System.ComponentModel;
using SkiaSharp;
using Ixrito;

namespace Ixrito.Chat;

/// <summary>
/// The chat start page. It shows a title and the runner's status, with a setup link while there is
/// none. <b>[▸ Project] [✦ Agent] [◇ Model]</b> pickers set the draft's scope, and a ribbon holds
/// [Dictate] [+ Add] [▯ Link folders]. Below them sit the <b>Composer</b> with its send <b>[↑]</b>.
/// While there are any, the page then lists <b>Since you were away</b> (the account's runs),
/// <b>Pick up</b> (the saved chats), <b>Projects</b> and the <b>Agents</b> chips. Two hint lines
/// show while there is nothing. Along the bottom run the probe, settings and mode links and the
/// endpoint label. The Send button raises <see cref="Submitted"/> with the prompt.
/// </summary>
public class ChatHomePage : Panel, IDictationSurface
{
    /// <summary>The window margin, each edge — at the top this is also the inset to the runner span
    /// (which starts beside it).</summary>
    private const float PadX = 28f;
    private const float PadY = 20f;
    private const float TitleHeight = 30f;
    /// <summary>A draft picker's height.</summary>
    private const float ScopeRowHeight = 34f;
    /// <summary>A launch/home list row's height.</summary>
    private const float RowHeight = 30f;
    /// <summary>The gutter between the Home columns.</summary>
    private const float ColumnGap = 40f;
    /// <summary>The composer card's height.</summary>
    private const float ComposerHeight = 132f;
    /// <summary>The send button's square.</summary>
    private const float SendSize = 44f;
    private const float Gap = 10f;
    /// <summary>The content column's width limit; the page centres the column and its content.</summary>
    public const float ColumnWidth = 820f;

    private readonly Label _title;
    private readonly Label _runnerLabel;
    private readonly HyperlinkButton _setUpRunner;
    private readonly Button _project;
    private readonly Button _model;
    private readonly Button _attach;
    private readonly HoldButton _dictate;
    private DictationState _dictationState;
    private string? _dictationNotice;
    private readonly Button _linkFolders;
    private readonly TextArea _composer;
    private readonly Button _send;
    private readonly Label _hintPrimary;
    private readonly Label _hintSecondary;
    private readonly HyperlinkButton _probe;
    private readonly HyperlinkButton _settings;
    private readonly HyperlinkButton _mode;
    private readonly Label _endpoint;
    private readonly Label _awayHeader;
    private readonly Label _awayCount;
    private readonly HyperlinkButton _allRuns;
    private readonly StackPanel _awayRows;
    private readonly Label _pickUpHeader;
    private readonly HyperlinkButton _allChats;
    private readonly StackPanel _pickUpRows;
    private readonly Label _projectsHeader;
    private readonly HyperlinkButton _manageProjects;
    private readonly StackPanel _projectRows;
    private readonly Label _agentsHeader;
    private readonly HyperlinkButton _agentsLibrary;
    private readonly Panel _agentChips;
    private readonly Button _newAgent;
    private readonly Button _agent;

    private bool _hasRunner;
    private IReadOnlyList<(string Id, string Name)> _projectOptions = [];
    private IReadOnlyList<(string Id, string Name)> _agentOptions = [];
    private IReadOnlyList<ChatHomeSessionRow> _sessions = [];
    private IReadOnlyList<ChatHomeProjectRow> _projects = [];
    private IReadOnlyList<ChatHomeAgentChip> _agents = [];
    private IReadOnlyList<ChatRunRow> _awayRuns = [];
    private string _awayCountLine = "";

    /// <summary>Whether the hold-to-talk Dictate button shows beside Add. A composer with no transcription route left configured can drop it.</summary>
    [Description("Show the hold-to-talk Dictate button beside Add.")]
    public bool ShowDictateButton { get; set; } = true;

    public ChatHomePage()
    {
        _title = new Label { Text = "Home", FontSize = 20, Bold = true };
        _runnerLabel = new Label { Text = "No runner", FontSize = 11.5f, Color = Theme.Current.Color.TextMuted };
        _setUpRunner = new HyperlinkButton { Text = "Set one up", FontSize = 11.5f };
        _awayHeader = new Label { Text = "SINCE YOU WERE AWAY", FontSize = 11, Color = Theme.Current.Color.TextMuted };
        _awayCount = new Label { Text = "", FontSize = 11.5f, Color = Theme.Current.Color.TextDisabled };
        _allRuns = new HyperlinkButton { Text = "All runs", FontSize = 11.5f };
        _allRuns.Clicked += () => AllRunsRequested?.Invoke();
        _awayRows = new StackPanel { Spacing = Gap, AutoSize = true, StretchCross = true };
        _pickUpHeader = ColumnHeader("PICK UP");
        _allChats = new HyperlinkButton { Text = "All chats", FontSize = 11.5f };
        _allChats.Clicked += () => AllChatsRequested?.Invoke();
        _pickUpRows = new StackPanel { Spacing = 0, AutoSize = true, StretchCross = true };
        _projectsHeader = ColumnHeader("PROJECTS");
        _manageProjects = new HyperlinkButton { Text = "Manage", FontSize = 11.5f };
        _manageProjects.Clicked += () => ManageProjectsRequested?.Invoke();
        _projectRows = new StackPanel { Spacing = 0, AutoSize = true, StretchCross = true };
        _agentsHeader = ColumnHeader("AGENTS");
        _agentsLibrary = new HyperlinkButton { Text = "Library", FontSize = 11.5f };
        _agentsLibrary.Clicked += () => AgentsLibraryRequested?.Invoke();
        _agentChips = new Panel();
        _newAgent = new Button { Text = "New", Glyph = IconGlyph.Plus, Variant = ButtonVariant.Ghost, FontSize = 11.5f };
        _newAgent.Clicked += () => NewAgentRequested?.Invoke();
        _setUpRunner.Clicked += () => SetUpRunnerRequested?.Invoke();
        _project = ScopeButton("No project", IconGlyph.Folder);
        _project.IsEnabled = false;
        _project.Tooltip = "No projects yet — create one from Projects.";
        _agent = ScopeButton("No agent", IconGlyph.Sparkle);
        _agent.IsEnabled = false;
        _agent.Tooltip = "No agents yet — create one from the chips below.";
        _model = ScopeButton("no models yet", IconGlyph.None);
        _model.Tooltip = "The models this account serves.";
        _project.Clicked += () => OpenScopeMenu(_project, _projectOptions, "No project", ScopeToProject);
        _agent.Clicked += () => OpenScopeMenu(_agent, _agentOptions, "No agent", ScopeToAgent);
        _model.Clicked += () => OpenScopeMenu(_model,
            [.. (ModelLister?.Invoke() ?? []).Select(m => (m, m))],
            null,
            id =>
            {
                // The model picker offers no "none" entry, so a null choice leaves the current
                // label in place.
                if (id != null) ModelLabel = id;
            });
        _linkFolders = ScopeButton("Link folders", IconGlyph.Folder);
        _linkFolders.TrailingGlyph = IconGlyph.None;
        _linkFolders.Clicked += () => LinkFoldersRequested?.Invoke();
        _attach = ScopeButton("Add", IconGlyph.Paperclip);
        _attach.TrailingGlyph = IconGlyph.None;
        _attach.Clicked += () => AttachRequested?.Invoke();
        _dictate = new HoldButton
        {
            Text = "Dictate",
            Glyph = IconGlyph.Mic,
            Variant = ButtonVariant.Ghost,
            FontSize = 11.5f,
            GlyphSize = 14,
            ContentPadding = Gap,
            CornerRadius = 6,
            Tooltip = "Hold to talk; let go to transcribe",
        };
        // Starting a new hold clears any earlier dictation notice, so the placeholder goes back to
        // its normal text.
        _dictate.Pressed += () => { _dictationNotice = null; DictationPressed?.Invoke(); };
        _dictate.Released += () => DictationReleased?.Invoke();
        _composer = new TextArea { Placeholder = "Ask anything…", FontSize = 13, WordWrap = true };
        _send = new Button { Glyph = IconGlyph.ArrowUp, Variant = ButtonVariant.Primary };
        _send.Clicked += () => Send();
        _hintPrimary = Hint("Ask anything — replies render as markdown, and every tool an agent uses is narrated in the transcript.");
        _hintSecondary = Hint("Chats save themselves; projects, agents and runs appear here once they exist.");
        _probe = new HyperlinkButton { Text = "probe", FontSize = 11 };
        _probe.Clicked += () => ProbeRequested?.Invoke();
        _settings = new HyperlinkButton { Text = "settings", FontSize = 11 };
        _settings.Clicked += () => SettingsRequested?.Invoke();
        _mode = new HyperlinkButton { Text = "mode: manual", FontSize = 11 };
        _endpoint = new Label { Text = "", FontSize = 11, Color = Theme.Current.Color.TextDisabled };
        // The away section, the Link folders button and the hints are settled afterwards by
        // ApplyRunner and ApplyContentChrome, so their tree presence follows state rather than
        // this list.
        foreach (UiElement child in new UiElement[] { _title, _runnerLabel, _setUpRunner, _project, _agent, _model, _attach, _dictate, _composer, _send, _hintPrimary, _hintSecondary, _probe, _settings, _mode, _endpoint, _pickUpHeader, _allChats, _pickUpRows, _projectsHeader, _manageProjects, _projectRows, _agentsHeader, _agentsLibrary, _agentChips, _newAgent })
            Children.Add(child);
        ApplyRunner();
        ApplyContentChrome();
    }

    /// <summary>The user sent a prompt (the composer's Send button).</summary>
    public event Action<string>? Submitted;
    public event Action? SetUpRunnerRequested;
    public event Action? AllRunsRequested;
    public event Action<string>? StopRequested;
    public event Action? AllChatsRequested;
    public event Action<string>? SessionRequested;
    public event Action? ManageProjectsRequested;
    public event Action<string>? ProjectRequested;
    public event Action? AgentsLibraryRequested;
    /// <summary>A chip was chosen.</summary>
    public event Action<string>? AgentChipSelected;
    public event Action? NewAgentRequested;
    public event Action? AttachRequested;
    /// <summary>The held Dictate button went down.</summary>
    public event Action? DictationPressed;
    /// <summary>The Dictate button came up.</summary>
    public event Action? DictationReleased;

    /// <summary>The dictation state: Listening while the hold records, Transcribing from the release
    /// until the text arrives; the two outcomes land in <see cref="AcceptDictation"/>
    /// and <see cref="ShowDictationNotice"/>.</summary>
    public DictationState DictationState => _dictationState;

    public void ShowDictation(DictationState state)
    {
        _dictationState = state;
        Layout();
    }

    /// <summary>The transcript came back unusable; the placeholder says so until the next hold.</summary>
    public void ShowDictationNotice(string notice)
    {
        _dictationNotice = notice;
        // A notice ends the dictation, so the button returns to Idle and becomes usable again.
        _dictationState = DictationState.Idle;
        Layout();
    }

    /// <summary>
    /// The transcript landed: it joins the composer (after a space, when the composer already holds
    /// something that doesn't end in a space or line break), and sends when <paramref name="send"/> is set.
    /// </summary>
    public void AcceptDictation(string text, bool send)
    {
        _dictationState = DictationState.Idle;
        _dictationNotice = null;
        string current = _composer.Text;
        // Adds a space only when the composer is non-empty and ends in neither a space nor a line
        // feed. Example: "fix" + "tests" gives "fix tests", and "fix\n" + "tests" gives
        // "fix\ntests".
        char? last = current.Length == 0 ? null : current[current.Length - 1];
        _composer.Text = current.Length == 0 || last == ' ' || last == '\n'
            ? current + text
            : current + " " + text;
        // Send clears the composer and returns without a Layout call, so the placeholder and
        // Dictate label refresh on the next layout.
        if (send)
        {
            Send();
            return;
        }
        Layout();
    }

    /// <summary>The Dictate button.</summary>
    public HoldButton DictateButtonForTest => _dictate;

    /// <summary>For tests: the composer.</summary>
    public TextArea ComposerForTest => _composer;

    /// <summary>The Link folders button was clicked; the host decides what it opens.</summary>
    public event Action? LinkFoldersRequested;
    public event Action? ProbeRequested;

    public Button AttachButtonForTest => _attach;
    public Button LinkFoldersButtonForTest => _linkFolders;

    /// <summary>Draft picker of the runner's project field — <see cref="ScopeToProject"/> moves it.</summary>
    public Button ProjectPickerForTest => _project;
    /// <summary>Draft picker of the runner's agent field — <see cref="ScopeToAgent"/> moves it.</summary>
    public Button AgentPickerForTest => _agent;
    public Button ModelPickerForTest => _model;
    public HyperlinkButton SetUpRunnerLinkForTest => _setUpRunner;


    /// <summary>Whether the away section is in the tree — runs exist for the signed-in account.</summary>
    public bool ShowsAwaySection => Children.Contains(_awayHeader);

    /// <summary>Whether the launch has any of the three columns to show — the hints are mutually exclusive.</summary>
    public bool HasContent =>
        ShowsAwaySection || _pickUpRows.Children.Count > 0 || _projectRows.Children.Count > 0 || _agentChips.Children.Count > 0;

    public HyperlinkButton AllRunsLinkForTest => _allRuns;

    public IReadOnlyList<RunRowView> AwayRowsForTest
    {
        get
        {
            var rows = new List<RunRowView>();
            rows.AddRange(_awayRows.Children.OfType<RunRowView>());
            return rows;
        }
    }

    /// <summary>The away section's count line.</summary>
    public string AwayCountForTest => _awayCount.Text;
    public HyperlinkButton AllChatsLinkForTest => _allChats;
    public HyperlinkButton ManageProjectsLinkForTest => _manageProjects;
    public HyperlinkButton AgentsLibraryLinkForTest => _agentsLibrary;
    public Button NewAgentButtonForTest => _newAgent;

    public IReadOnlyList<HomeListRow> PickUpRowsForTest
    {
        get
        {
            var rows = new List<HomeListRow>();
            rows.AddRange(_pickUpRows.Children.OfType<HomeListRow>());
            return rows;
        }
    }

    public IReadOnlyList<HomeListRow> ProjectRowsForTest
    {
        get
        {
            var rows = new List<HomeListRow>();
            rows.AddRange(_projectRows.Children.OfType<HomeListRow>());
            return rows;
        }
    }

    public IReadOnlyList<Button> AgentChipsForTest
    {
        get
        {
            var chips = new List<Button>();
            chips.AddRange(_agentChips.Children.OfType<Button>());
            return chips;
        }
    }

    /// <summary>
    /// The pickers' options; a picker with none stays disabled.
    /// <paramref name="projects"/> and <paramref name="agents"/> are <c>(id, name)</c> pairs.
    /// </summary>
    public void ShowScopeOptions(IReadOnlyList<(string Id, string Name)> projects, IReadOnlyList<(string Id, string Name)> agents)
    {
        _projectOptions = projects;
        _agentOptions = agents;
        _project.IsEnabled = projects.Count > 0;
        _agent.IsEnabled = agents.Count > 0;
    }

    /// <summary>Supplies the model picker's entries.</summary>
    public Func<IReadOnlyList<string>>? ModelLister { get; set; }

    /// <summary>The draft's scoped project (by id).</summary>
    public string? ScopedProjectId { get; private set; }
    /// <summary>The draft's scoped agent (by id).</summary>
    public string? ScopedAgentId { get; private set; }

    /// <summary>Scope the draft to a project by id; the Link folders button shows while a project is scoped.</summary>
    public void ScopeToProject(string projectId)
    {
        ScopedProjectId = projectId;
        // A null projectId here clears the scope, which makes the Link folders button leave the
        // ribbon; the label's layout then places the ribbon as it now stands.
        ApplyContentChrome();
        ProjectLabel = Name(_projectOptions, projectId) ?? "No project";
    }

    /// <summary>Scope the draft to an agent by id.</summary>
    public void ScopeToAgent(string agentId)
    {
        ScopedAgentId = agentId;
        AgentLabel = Name(_agentOptions, agentId) ?? "No agent";
    }

    /// <summary>The agent picker's label.</summary>
    public string AgentLabel
    {
        get => _agent.Text;
        set
        {
            _agent.Text = value;
        }
    }

    /// <summary>The PICK UP column's rows — the account's saved chats; a chosen row raises <see cref="SessionRequested"/> with its session id.</summary>
    public void ShowPickUp(IReadOnlyList<ChatHomeSessionRow> sessions)
    {
        _sessions = sessions;
        RebuildContent();
    }

    private void BuildPickUp()
    {
        _pickUpRows.Children.Clear();
        foreach (ChatHomeSessionRow session in _sessions)
        {
            var row = new HomeListRow(session.Title, session.Detail, IconGlyph.None) { Bounds = SKRect.Create(0, 0, 0, RowHeight) };
            row.Clicked += () => SessionRequested?.Invoke(session.Id);
            _pickUpRows.Children.Add(row);
        }
    }

    /// <summary>The PROJECTS column — the account's projects (name, detail).</summary>
    public void ShowProjectList(IReadOnlyList<ChatHomeProjectRow> projects)
    {
        _projects = projects;
        RebuildContent();
    }

    private void BuildProjects()
    {
        _projectRows.Children.Clear();
        foreach (ChatHomeProjectRow project in _projects)
        {
            var row = new HomeListRow(project.Name, project.Detail, IconGlyph.Folder) { Bounds = SKRect.Create(0, 0, 0, RowHeight) };
            row.Clicked += () => ProjectRequested?.Invoke(project.Id);
            _projectRows.Children.Add(row);
        }
    }

    /// <summary>The chips under AGENTS — choosing one scopes the draft to that agent and raises <see cref="AgentChipSelected"/>.</summary>
    public void ShowAgentChips(IReadOnlyList<ChatHomeAgentChip> agents)
    {
        _agents = agents;
        RebuildContent();
    }

    private void BuildAgentChips()
    {
        _agentChips.Children.Clear();
        foreach (ChatHomeAgentChip agent in _agents)
        {
            var chip = new Button { Text = agent.Name, Glyph = IconGlyph.Sparkle, Variant = ButtonVariant.Ghost, FontSize = 11.5f };
            // Copies the id so each chip's handler keeps its own agent.
            string chosen = agent.Id;
            chip.Clicked += () =>
            {
                ScopeToAgent(chosen);
                AgentChipSelected?.Invoke(chosen);
            };
            _agentChips.Children.Add(chip);
        }
        // Chip count feeds HasContent, so the chrome is re-applied even though RebuildContent does
        // it again.
        ApplyContentChrome();
    }

    /// <summary>Rebuild every launch column from the stored lists.</summary>
    private void RebuildContent()
    {
        BuildPickUp();
        BuildProjects();
        BuildAgentChips();
        // The away runs are rebuilt last, just before ApplyContentChrome, because they decide
        // ShowsAwaySection, which feeds HasContent.
        BuildAwayRuns();
        ApplyContentChrome();
    }

    /// <summary>The two hint lines show only while the launch has no content, the columns only while it has; the Link folders button shows while a project is scoped.</summary>
    private void ApplyContentChrome()
    {
        void Toggle(UiElement part, bool wanted)
        {
            // Adding or removing only on a change keeps a part from being added twice.
            if (wanted && !Children.Contains(part)) Children.Add(part);
            else if (!wanted && Children.Contains(part)) Children.Remove(part);
        }
        bool content = HasContent;
        Toggle(_hintPrimary, !content);
        Toggle(_hintSecondary, !content);
        Toggle(_linkFolders, ScopedProjectId != null);
        foreach (UiElement part in new UiElement[] { _pickUpHeader, _allChats, _pickUpRows, _projectsHeader, _manageProjects, _projectRows, _agentsHeader, _agentsLibrary, _agentChips, _newAgent })
            Toggle(part, content);
    }

    /// <summary>The away section — the account's code runs and the count line; empty (and out of the tree) when there are no runs.</summary>
    public void ShowAwayRuns(IReadOnlyList<ChatRunRow> runs, string countLine)
    {
        _awayRuns = runs;
        _awayCountLine = countLine;
        RebuildContent();
    }

    private void BuildAwayRuns()
    {
        _awayRows.Children.Clear();
        foreach (ChatRunRow run in _awayRuns)
        {
            var row = new RunRowView(run);
            row.StopRequested += () => StopRequested?.Invoke(run.Id);
            _awayRows.Children.Add(row);
        }
        _awayCount.Text = _awayCountLine;
        bool visible = _awayRuns.Count > 0;
        // The away parts are not in the constructor's child list. They join the tree only while
        // there is at least one run.
        foreach (UiElement part in new UiElement[] { _awayHeader, _awayCount, _allRuns, _awayRows })
        {
            if (visible && !Children.Contains(part)) Children.Add(part);
            else if (!visible && Children.Contains(part)) Children.Remove(part);
        }
    }

    public HyperlinkButton SettingsLinkForTest => _settings;
    public HyperlinkButton ProbeLinkForTest => _probe;

    /// <summary>Reflect the pending-attachment count on the Attach button.</summary>
    public void ShowAttachments(int count)
    {
        // A zero count returns the plain "Add"; others show e.g. "Add · 3".
        _attach.Text = count == 0 ? "Add" : $"Add · {count}";
        Layout();
    }

    /// <summary>The settings link was clicked.</summary>
    public event Action? SettingsRequested;

    /// <summary>The endpoint label at the bottom right; hidden while empty.</summary>
    public string EndpointLabel
    {
        get => _endpoint.Text;
        set
        {
            _endpoint.Text = value;
            Layout();
        }
    }

    /// <summary>The mode label, e.g. "mode: manual".</summary>
    public string ModeLabel
    {
        get => _mode.Text;
        set
        {
            _mode.Text = value;
            Layout();
        }
    }

    public TextArea Composer => _composer;

    /// <summary>Move the keyboard focus to the composer.</summary>
    public void FocusComposer() => Scene?.SetFocus(_composer);

    /// <summary>Whether this computer has a built runner — drives the "No runner" label, the green dot and the setup link.</summary>
    public bool HasRunner
    {
        get => _hasRunner;
        set
        {
            _hasRunner = value;
            ApplyRunner();
            Layout();
        }
    }

    /// <summary>The project picker's label.</summary>
    public string ProjectLabel
    {
        get => _project.Text;
        set
        {
            _project.Text = value;
            Layout();
        }
    }

    /// <summary>The model picker's label.</summary>
    public string ModelLabel
    {
        get => _model.Text;
        set
        {
            _model.Text = value;
            Layout();
        }
    }

    /// <summary>The runner's label text while a runner exists.</summary>
    public string RunnerName { get; set; } = "";

    /// <summary>Whether the runner line offers the "Set one up" link.</summary>
    public bool OffersRunnerSetup => Children.Contains(_setUpRunner);

    public void Send()
    {
        // A prompt of only whitespace is dropped and the composer keeps it; a sent prompt goes out
        // trimmed and then clears the composer.
        string text = _composer.Text.Trim();
        if (text.Length == 0) return;
        Submitted?.Invoke(text);
        _composer.Text = "";
    }

    private void ApplyRunner()
    {
        // An empty RunnerName still shows "No runner" even while a runner exists.
        _runnerLabel.Text = _hasRunner && RunnerName.Length > 0 ? RunnerName : "No runner";
        // The setup link is kept in the tree exactly while there is no runner; OffersRunnerSetup
        // reads this.
        if (_hasRunner && Children.Contains(_setUpRunner))
            Children.Remove(_setUpRunner);
        else if (!_hasRunner && !Children.Contains(_setUpRunner))
            Children.Add(_setUpRunner);
    }

    public override void Layout()
    {
        ThemeData theme = Theme.Current;

        // The page centres a fixed-width column; the title, the runner line and the footer sit
        // at the window's margins.
        float x = Bounds.Left + PadX;
        float right = Bounds.Right - PadX;
        _title.ArrangeExact(SKRect.Create(x, Bounds.Top + PadY, 200, TitleHeight));

        using (SKFont small = theme.Typography.Font(11.5f))
        {
            // The runner line is right-aligned: the setup link takes the far right only while it
            // is in the tree, and the label sits directly to its left. A width of 0 lets the label
            // reach the margin.
            float linkW = Children.Contains(_setUpRunner) ? small.MeasureText(_setUpRunner.Text) + 8 : 0;
            float labelW = small.MeasureText(_runnerLabel.Text) + 6;
            float baseline = Bounds.Top + PadY + 6;
            if (linkW > 0)
                _setUpRunner.ArrangeExact(SKRect.Create(right - linkW, baseline, linkW, 18));
            _runnerLabel.ArrangeExact(SKRect.Create(right - linkW - labelW, baseline, labelW, 18));
        }

        // The column is capped at ColumnWidth and never negative, so a window narrower than twice
        // PadX still gives a zero-width column rather than a flipped one.
        float colW = Math.Min(ColumnWidth, Math.Max(0, right - x));
        float colX = Bounds.Left + (Bounds.Width - colW) / 2;
        // The assumed height of the whole draft block (pickers, composer and send button) used
        // only to centre an empty launch; it is not measured.
        float composerH = 246f;

        // With content, the launch anchors near the top; without it, it stays vertically centred.
        float top = HasContent ? Bounds.Top + TitleHeight + ColumnGap : Bounds.Top + Math.Max(70, (Bounds.Height - composerH) / 2 - ColumnGap);
        float composerW = Math.Max(0, colW - SendSize - Gap);
        // The footer line sits 30pt above the bottom edge: a 16pt link row plus a 14pt margin.
        float footTop = Bounds.Bottom - 14 - 16;

        // The draft line: the three scope pickers in one row above the composer, the ribbon
        // right-aligned to the composer's edge.
        _project.ArrangeExact(SKRect.Create(colX, top, _project.MeasuredWidth, ScopeRowHeight));
        _agent.ArrangeExact(SKRect.Create(_project.Bounds.Right + Gap, top, _agent.MeasuredWidth, ScopeRowHeight));
        _model.ArrangeExact(SKRect.Create(_agent.Bounds.Right + Gap, top, _model.MeasuredWidth, ScopeRowHeight));
        _dictate.Text = _dictationState switch
        {
            DictationState.Listening => "Listening…",
            DictationState.Transcribing => "Transcribing…",
            _ => "Dictate",
        };
        // The button is disabled while Transcribing, so a new hold cannot start before the current
        // transcript lands.
        _dictate.IsEnabled = _dictationState != DictationState.Transcribing;
        _dictate.TextColor = _dictationState == DictationState.Listening ? Theme.Current.Color.Accent : null;
        var ribbon = new List<(UiElement Element, float Width)>();
        if (ShowDictateButton) ribbon.Add((_dictate, _dictate.MeasuredWidth));
        ribbon.Add((_attach, _attach.MeasuredWidth));
        if (Children.Contains(_linkFolders)) ribbon.Add((_linkFolders, _linkFolders.MeasuredWidth));
        // A hidden Dictate button is given empty bounds, so it draws nothing and takes no hits
        // while it stays in the tree.
        if (!ShowDictateButton) _dictate.ArrangeExact(SKRect.Empty);
        float ribbonWidth = 0;
        foreach ((UiElement _, float w) in ribbon)
            ribbonWidth += (ribbonWidth > 0 ? Gap : 0) + w;
        // Reflow: the ribbon shares the pickers' row while it fits; once it would run into the
        // model picker it moves to a row of its own below them.
        float modelRight = _model.Bounds.Right;
        float ribbonRight = colX + composerW;
        // The ribbon is laid right to left from the composer's right edge, so its left end is
        // ribbonRight minus ribbonWidth; when that would come within one Gap of the model picker's
        // right edge, the ribbon drops to a second row. Example: colX 0, colW 820 gives composerW
        // 766; a ribbon 300 wide starts at 466, so it shares the row only while the model picker
        // ends at or before 456.
        bool ribbonNested = ribbonRight - ribbonWidth < modelRight + Gap;
        float ribbonY = ribbonNested ? top + ScopeRowHeight + Gap : top;
        float ribbonX = ribbonRight;
        for (int k = ribbon.Count - 1; k >= 0; k--)
        {
            (UiElement element, float w) = ribbon[k];
            ribbonX -= w;
            element.ArrangeExact(SKRect.Create(ribbonX, ribbonY, w, ScopeRowHeight));
            ribbonX -= Gap;
        }
        // A nested ribbon takes a row of its own, so the composer moves down by one more SendSize
        // (44) to clear it; without this the ribbon would overlap the composer.
        if (ribbonNested) top += SendSize;
        _composer.Placeholder = _dictationState switch
        {
            DictationState.Listening => "Listening — let go to transcribe",
            DictationState.Transcribing => "Transcribing…",
            _ => _dictationNotice ?? "Ask anything…",
        };
        // The composer always starts one SendSize below the pickers' row, which leaves room for
        // the 34pt picker row plus a 10pt gap.
        top += SendSize;
        _composer.ArrangeExact(SKRect.Create(colX, top, composerW, ComposerHeight));
        _send.ArrangeExact(SKRect.Create(colX + composerW + Gap, top + ComposerHeight - SendSize, SendSize, SendSize));
        // Skips past the 132pt composer plus a 26pt margin, so the away section or the columns
        // start 158 below the composer's top.
        top += 158;

        if (ShowsAwaySection)
        {
            using (SKFont meta = theme.Typography.Font(11))
            using (SKFont linkFont = theme.Typography.Font(11.5f))
            {
                float labelW = meta.MeasureText(_awayHeader.Text) + 4;
                float linkW = linkFont.MeasureText(_allRuns.Text) + 6;
                _awayHeader.ArrangeExact(SKRect.Create(colX, top, labelW, 16));
                _allRuns.ArrangeExact(SKRect.Create(colX + colW - linkW, top, linkW, 16));
                float countX = colX + labelW + 8;
                _awayCount.ArrangeExact(SKRect.Create(countX, top, Math.Max(0, colX + colW - linkW - Gap - countX), 16));
                // Steps past the away header using the margin's value (28) as the header-to-rows
                // spacing.
                top += PadX;
                // The away rows are clipped so they stop 16pt above the footer line; the list is
                // cut off rather than pushing the footer down.
                float awayH = Math.Min(_awayRows.SizeRequest.Height, Math.Max(0, footTop - 16 - top));
                _awayRows.ArrangeExact(SKRect.Create(colX, top, colW, awayH));
                top += awayH + 24;
            }
        }
        if (HasContent)
            LayoutColumns(theme, colX, colW, top, footTop);

        // Centred measured lines, then the footer links left to right. The two hint lines
        // follow the composer directly and drop away once there is any content below it, or
        // when they don't fit.
        using (SKFont hint = theme.Typography.Font(12))
        {
            // Centred under the composer.
            float cx = colX + composerW / 2;
            // The hints sit 26pt under the composer, never below the footer line.
            float hintTop = _composer.Bounds.Bottom + 26;
            // The lowest top the hints may start at: 42pt for both lines (20 plus a 22 step) and a
            // 12pt margin above the footer.
            float tallestHint = footTop - 42 - 12;
            float hintY = Math.Min(top, tallestHint);
            // The hints show only while the launch has no content and the first line's spot still
            // fits above the footer. Each line must also fit the composer's width, so a single
            // line can drop on its own.
            bool hintsFit = hintTop <= tallestHint && !HasContent;
            foreach ((Label line, float y) in new[] { (_hintPrimary, hintY), (_hintSecondary, hintY + 22) })
            {
                float w = hint.MeasureText(line.Text);
                if (hintsFit && w <= composerW)
                {
                    if (!Children.Contains(line))
                        Children.Add(line);
                    line.ArrangeExact(SKRect.Create(cx - w / 2, y, w, 20));
                }
                else
                {
                    // Layout also pulls the hints from the tree, on top of ApplyContentChrome, so
                    // HasContent and the hints stay consistent after a resize.
                    Children.Remove(line);
                }
            }
        }
        using (SKFont small = theme.Typography.Font(11))
        {
            float baseline = footTop;
            float leftX = x;
            foreach (HyperlinkButton link in new[] { _probe, _settings, _mode })
            {
                float w = small.MeasureText(link.Text) + 4;
                link.ArrangeExact(SKRect.Create(leftX, baseline, w, 16));
                leftX += w + 20;
            }
            float labelW = small.MeasureText(_endpoint.Text) + 4;
            // An empty endpoint gets empty bounds and so is hidden.
            _endpoint.ArrangeExact(_endpoint.Text.Length > 0 ? SKRect.Create(right - labelW, baseline, labelW, 16) : SKRect.Empty);
        }

        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        // Both dots are drawn 8pt left of the label they mark, so they are skipped while the
        // runner label has not been laid out.
        if (_runnerLabel.Bounds.Width <= 0) return;
        using SKPaint dot = new() { IsAntialias = true };
        dot.Color = _hasRunner ? Theme.Current.Color.StatusPassText : Theme.Current.Color.TextDisabled;
        canvas.DrawCircle(_runnerLabel.Bounds.Left - 8, _runnerLabel.Bounds.MidY, 3, dot);
        if (_probe.Bounds.Width > 0)
        {
            dot.Color = Theme.Current.Color.AccentText;
            canvas.DrawCircle(_probe.Bounds.Left - 8, _probe.Bounds.MidY, 3, dot);
        }
    }

    /// <summary>The launch's columns below the draft line: PICK UP to the left, PROJECTS above AGENTS to the right, each with its header link.</summary>
    private void LayoutColumns(ThemeData theme, float left, float width, float y, float footTop)
    {
        using SKFont linkFont = theme.Typography.Font(11.5f);
        void Header(Label header, HyperlinkButton link, float x, float w, float top)
        {
            using SKFont meta = theme.Typography.Font(11);
            header.ArrangeExact(SKRect.Create(x, top, meta.MeasureText(header.Text) + 4, 16));
            float linkW = linkFont.MeasureText(link.Text) + 6;
            link.ArrangeExact(SKRect.Create(x + w - linkW, top, linkW, 16));
        }

        // The two columns split the width left after the gap 42 to 58. Note that PICK UP is given
        // rightW (the larger 58%) and PROJECTS and AGENTS get leftW. Example: width 820 gives
        // leftW 327.6 and rightW 452.4.
        float leftW = MathF.Max(0, (width - ColumnGap) * 0.42f);
        float rightW = MathF.Max(0, width - ColumnGap - leftW);
        float rightX = left + rightW + ColumnGap;
        float height = MathF.Max(0, footTop - 12 - y);

        // LEFT — PICK UP: the account's saved chats.
        Header(_pickUpHeader, _allChats, left, rightW, y);
        _pickUpRows.ArrangeExact(SKRect.Create(left, y + 22, rightW, MathF.Min(_pickUpRows.SizeRequest.Height, MathF.Max(0, height - 22))));

        // RIGHT — PROJECTS above AGENTS, each with its link.
        float agentChipsH = 86f;
        // PROJECTS gets whatever height remains after its header (22), the fixed 86pt agents block
        // and a PadY gap, so the agents always keep their room above the footer.
        float projectsRowH = MathF.Max(0, height - 22 - agentChipsH - PadY);
        float projectsH = MathF.Min(_projectRows.SizeRequest.Height, projectsRowH);
        Header(_projectsHeader, _manageProjects, rightX, leftW, y);
        _projectRows.ArrangeExact(SKRect.Create(rightX, y + 22, leftW, projectsH));

        float agentsTop = y + 22 + projectsH + PadY;
        Header(_agentsHeader, _agentsLibrary, rightX, leftW, agentsTop);
        _agentChips.ArrangeExact(SKRect.Create(rightX, agentsTop + 22, leftW, 28));

        // Chips left to right; those that don't fit the column's width are hidden.
        float cx = rightX;
        foreach (Button chip in _agentChips.Children.OfType<Button>())
        {
            float w = chip.MeasuredWidth;
            // Chips stay on one 28pt row; a chip that would pass the column's right edge gets
            // empty bounds. Later, narrower chips can still fill the gap left behind.
            if (cx + w > rightX + leftW)
            {
                chip.ArrangeExact(SKRect.Empty);
                continue;
            }

            chip.ArrangeExact(SKRect.Create(cx, agentsTop + 22, w, 28));
            cx += w + 8;
        }

        // + New agent under the chips.
        _newAgent.ArrangeExact(SKRect.Create(rightX, agentsTop + 22 + 28 + 8, _newAgent.MeasuredWidth, 28));
    }

    private static string? Name(IReadOnlyList<(string Id, string Name)> options, string? id)
        => id is null ? null : options.FirstOrDefault(o => o.Id == id).Name;

    private void OpenScopeMenu(Button anchor, IReadOnlyList<(string Id, string Name)> options, string? noneLabel, Action<string?> choose)
    {
        UiScene? scene = Scene;
        if (scene == null)
            return;
        var items = new List<MenuItem>();

        // The null choice is offered first, only when the picker has a none label; choosing it
        // passes null to the callback.
        if (noneLabel != null)
        {
            var none = new MenuItem { Text = noneLabel };
            none.Clicked += () => choose(null);
            items.Add(none);
        }

        foreach ((string id, string name) in options)
        {
            // Copies the loop value so each item's handler gets its own id.
            string chosen = id;
            var item = new MenuItem { Text = name };
            item.Clicked += () => choose(chosen);
            items.Add(item);
        }

        scene.OpenContextMenu(items, new SKPoint(anchor.Bounds.Left, anchor.Bounds.Bottom + 4));
    }

    /// <summary>A launch caption — 11pt muted.</summary>
    private static Label ColumnHeader(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Color = Theme.Current.Color.TextMuted,
    };

    /// <summary>A draft picker ghost — the glyph, the name and a ▼ that reads as a menu.</summary>
    private static Button ScopeButton(string text, IconGlyph glyph) => new()
    {
        Text = text,
        Glyph = glyph,
        TrailingGlyph = IconGlyph.ChevronDown,
        Variant = ButtonVariant.Ghost,
        FontSize = 11.5f,
        GlyphSize = 14,
        ContentPadding = 10,
        CornerRadius = 6,
    };

    /// <summary>A hint line — 12pt disabled-tone ink.</summary>
    private static Label Hint(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Color = Theme.Current.Color.TextDisabled,
    };
}
