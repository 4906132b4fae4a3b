using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// The agent editor, split into two tabs — <see cref="ChatAgentEditorTab.Identity"/>
/// (name, model, instructions) and <see cref="ChatAgentEditorTab.Access"/> (runner,
/// projects, toolsets, modules, tool grants, skills).
/// </summary>
public class ChatAgentEditor : Panel
{
    const float Pad = 18;
    const float TabStripHeight = 38;
    const float FieldLabelHeight = 16, FieldHeight = 34, RowGap = 12;
    const float GrantRowHeight = 25;
    const float ModuleRowHeight = 26;
    const float SkillRowHeight = 26;
    const float InstructionsHeight = 166, NoteHeight = 44;

    readonly Button _identityTab, _accessTab;
    readonly Label _headerChip;

    readonly Label _nameLabel, _modelLabel, _instructionsLabel, _nameError;
    readonly TextBlock _instructionsNote;

    readonly Label _runnerLabel;
    readonly TextBlock _runnerReach;
    readonly InfoBar _runnerRefusal;
    readonly Label _projectsLabel;
    readonly Panel _projectCard;
    readonly StackPanel _projectTicks;
    readonly Label _scopeConsequence;       // what the current tick count actually changes

    readonly ToggleSwitch _defaultAgent;
    readonly TextBlock _defaultAgentNote;

    readonly Label _toolsetsLabel;
    readonly TextBlock _toolsetsNote;
    readonly Label _grantsLabel;
    readonly Panel _grantsCard;
    readonly Label _modulesLabel;
    readonly Panel _modulesCard;
    readonly StackPanel _moduleTicks;
    readonly TextBlock _modulesNote;
    readonly TextBlock _grantsNote;
    readonly Label _skillsLabel;
    readonly Panel _skillsCard;
    readonly StackPanel _skillsTicks;
    readonly TextBlock _skillsNote;

    private readonly List<GrantRow> _grantRows = new();
    private readonly List<ChatToolGrant> _catalog = ChatToolPolicy.Catalog.ToList();

    IReadOnlyList<ChatToolModule> _modules = Array.Empty<ChatToolModule>();
    IReadOnlyList<ChatAgentProjectTick> _projects = Array.Empty<ChatAgentProjectTick>();
    IReadOnlyList<ChatAgentSkillTick> _skills = Array.Empty<ChatAgentSkillTick>();
    IReadOnlyList<string> _appWideEnabled = ChatToolPolicy.DefaultEnabled;
    IReadOnlyList<ChatAgentRunnerOption> _runners = Array.Empty<ChatAgentRunnerOption>();

    ChatAgentEditorTab _tab;
    bool _refusalShown;

    public ChatAgentEditor()
    {
        _identityTab = TabButton("Identity", ChatAgentEditorTab.Identity);
        _accessTab = TabButton("Access", ChatAgentEditorTab.Access);
        _headerChip = new Label { Text = "", FontSize = 10.5f,
            Bounds = SKRect.Create(0, 0, 0, Pad) };

        _nameLabel = FieldLabel("Name");
        Name = new TextBox { Placeholder = "Agent name", Bounds = SKRect.Create(0, 0, 0, FieldHeight) };
        _modelLabel = FieldLabel("Model");
        Model = new TextBox
        {
            Placeholder = "blank = the session's model",
            Bounds = SKRect.Create(0, 0, 0, FieldHeight),
        };
        _instructionsLabel = FieldLabel("Instructions");
        Instructions = new TextArea { WordWrap = true, Bounds = SKRect.Create(0, 0, 0, 220) };
        _nameError = new Label { Text = "", FontSize = 11f,
            Color = Theme.Current.Color.StatusFail, Bounds = SKRect.Create(0, 0, 0, 14) };
        _instructionsNote = Caption("Appended to the settings prompt and the project MEMORY, never " +
            "replacing them — \"always speak Ixrito markup\" and \"you are a baseline triager\" " +
            "are both true at once.");

        _runnerLabel = SectionLabel("RUNNER");
        Runner = new ComboBox { Bounds = SKRect.Create(0, 0, 0, FieldHeight) };
        _runnerReach = Caption("");
        _runnerRefusal = new InfoBar
        {
            Severity = InfoBarSeverity.Warning,
            Message = "",
        };
        // A runner picked in the combo shows its own reach caption and refusal, as SetRunners does.
        Runner.SelectionChanged += _ => ShowSelectedRunner();

        _projectsLabel = SectionLabel("PROJECTS");
        _projectTicks = new StackPanel { Spacing = 0, AutoSize = true, StretchCross = true };
        _projectCard = new BorderedSurface { Children = { _projectTicks } };
        _scopeConsequence = new Label { Text = "", FontSize = 11.5f,
            Color = Theme.Current.Color.TextMuted, Bounds = SKRect.Create(0, 0, 0, FieldLabelHeight) };

        _defaultAgent = new ToggleSwitch
        {
            Text = "Default agent in a project",
            FontSize = 11.5f,
        };
        _defaultAgentNote = Caption("");

        _toolsetsLabel = SectionLabel("TOOLSETS");
        SolutionTools = new ToggleSwitch
        {
            Text = "Solution tools",
            FontSize = 11.5f,
        };
        FolderTools = new ToggleSwitch
        {
            Text = "Folders & documents",
            FontSize = 11.5f,
        };
        _toolsetsNote = Caption("Families, not tools: most of the solution family — 18 of " +
            "ixrito-mcp's tools — has no catalog row, so nothing in the grant list can gate it.");

        _skillsLabel = SectionLabel("SKILLS");
        _skillsTicks = new StackPanel { Spacing = 0, AutoSize = true, StretchCross = true };
        _skillsCard = new BorderedSurface { Children = { _skillsTicks } };
        _skillsNote = Caption("A ticked skill is ADVERTISED to this agent — name and description " +
            "only, ~100 tokens each; the body loads on demand. Built-ins have no tick: they are on " +
            "whenever the agent holds the tools they name. Skills never execute their scripts.");

        _modulesLabel = SectionLabel("MODULES");
        _moduleTicks = new StackPanel { Spacing = 0, AutoSize = true, StretchCross = true };
        _modulesCard = new BorderedSurface { Children = { _moduleTicks } };
        _modulesNote = Caption("A module's tools mount only for an agent ticked into it. Its write " +
            "tools still need a project, and a tool marked \"asks first\" stops on the module's " +
            "question before every call.");

        _grantsLabel = SectionLabel("TOOL GRANTS");
        _grantsCard = new BorderedSurface();

        RebuildGrantRows();
        _grantsNote = Caption("");

        foreach (var child in new UiElement[]
        {
            _identityTab, _accessTab, _headerChip,
            _nameLabel, Name, _nameError, _modelLabel, Model,
            _instructionsLabel, Instructions, _instructionsNote,
            _runnerLabel, Runner, _runnerReach, _runnerRefusal,
            _projectsLabel, _projectCard, _scopeConsequence,
            _defaultAgent, _defaultAgentNote,
            _toolsetsLabel, SolutionTools, FolderTools, _toolsetsNote,
            _modulesLabel, _modulesCard, _modulesNote,
            _grantsLabel, _grantsCard, _grantsNote,
            _skillsLabel, _skillsCard, _skillsNote,
        })
            Children.Add(child);

        ApplyTab();
        ApplyGrantGating();
    }

    public TextBox Name { get; }
    public TextBox Model { get; }
    public TextArea Instructions { get; }
    public ComboBox Runner { get; }
    public ToggleSwitch SolutionTools { get; }
    public ToggleSwitch FolderTools { get; }
    public ToggleSwitch DefaultAgent => _defaultAgent;

    /// <summary>Fires with a tool's name when its row's enable-app-wide link is clicked.</summary>
    public event Action<string>? EnableAppWideRequested;

    public string ScopeConsequenceForTest => _scopeConsequence.Text;

    /// <summary>
    /// Fires when a project is ticked or unticked, so the host can recolour its header.
    /// </summary>
    public event Action? ScopeChanged;

    public ChatAgentEditorTab SelectedTab
    {
        get => _tab;
        set
        {
            if (_tab == value) return;
            _tab = value;
            ApplyTab();
            Layout();
        }
    }

    /// <summary>
    /// The app-wide enabled tool names. A grant ticked here but absent from this set
    /// offers nothing, and its row says so.
    /// </summary>
    public IReadOnlyList<string> AppWideEnabled
    {
        get => _appWideEnabled;
        set
        {
            _appWideEnabled = value;
            ApplyGrantGating();
            Layout();
        }
    }

    public IReadOnlyList<ChatAgentProjectTick> Projects
    {
        get => _projects;
        set
        {
            _projects = value;
            _projectTicks.Children.Clear();
            foreach (var project in value)
            {
                var tick = new CheckBox { Text = project.Name, IsChecked = project.Ticked,
                    FontSize = 11.5f };
                tick.CheckedChanged += _ =>
                {
                    ApplyGrantGating();
                    UpdateHeaderChip();
                    ScopeChanged?.Invoke();
                    Layout();
                };
                _projectTicks.Children.Add(tick);
            }
            ApplyGrantGating();
            UpdateHeaderChip();
            Layout();
        }
    }

    /// <summary>
    /// Installed skills to offer. Ticking one ADVERTISES it to this agent. Built-in rows are
    /// display-only labels rather than ticks.
    /// </summary>
    public IReadOnlyList<ChatAgentSkillTick> Skills
    {
        get => _skills;
        set
        {
            _skills = value;
            _skillsTicks.Children.Clear();
            foreach (var skill in value)
            {
                if (skill.BuiltIn)
                {
                    _skillsTicks.Children.Add(new Label
                    {
                        Text = $"{skill.Name} — built in, always on with its tools",
                        FontSize = 11.5f,
                        Color = Theme.Current.Color.TextDisabled,
                        Bounds = SKRect.Create(0, 0, 0, SkillRowHeight),
                    });
                    continue;
                }
                var tick = new CheckBox
                {
                    Text = skill.Name,
                    IsChecked = skill.Ticked,
                    FontSize = 11.5f,
                    Bounds = SKRect.Create(0, 0, 0, SkillRowHeight),
                };
                _skillsTicks.Children.Add(tick);
            }
            Layout();
        }
    }

    /// <summary>
    /// The user-installed skill ids to persist on this agent — built-in rows have no tick and
    /// are never read here. The row text IS the skill id.
    /// </summary>
    public IReadOnlyList<string> TickedSkillIds
    {
        get
        {
            var ids = new List<string>();
            ids.AddRange(_skillsTicks.Children.OfType<CheckBox>()
                .Where(b => b.IsChecked).Select(b => b.Text));
            return ids;
        }
    }

    /// <summary>The skill ticks in display order — built-in rows have none.</summary>
    public IReadOnlyList<CheckBox> SkillTicksForTest
    {
        get
        {
            var boxes = new List<CheckBox>();
            boxes.AddRange(_skillsTicks.Children.OfType<CheckBox>());
            return boxes;
        }
    }

    /// <summary>The project ids to persist — empty means global.</summary>
    public IReadOnlyList<string> TickedProjectIds
    {
        get
        {
            var ids = new List<string>();
            ids.AddRange(_projects
                .Where((_, i) => _projectTicks.Children[i] is CheckBox b && b.IsChecked)
                .Select(p => p.Id));
            return ids;
        }
    }

    /// <summary>
    /// A grant row's enable-app-wide link, for tests to drive its click. <c>null</c> for a
    /// name this editor does not know, or for a row whose link is not currently shown.
    /// </summary>
    public HyperlinkButton? EnableAppWideLinkForTest(string tool)
    {
        var i = _catalog.FindIndex(g => g.Name == tool);
        return i < 0 ? null : _grantRows[i].AppWideLinkForTest;
    }

    public IReadOnlyList<CheckBox> ProjectTicksForTest
    {
        get
        {
            var boxes = new List<CheckBox>();
            boxes.AddRange(_projectTicks.Children.OfType<CheckBox>());
            return boxes;
        }
    }

    /// <summary>
    /// Whether the runner's refusal is currently displayed, and its wording.
    /// </summary>
    public bool RefusalShownForTest => _refusalShown;
    public string RefusalTextForTest => _runnerRefusal.Message;

    /// <summary>A grant row's risk line, for tests to grep.</summary>
    public string? GrantReasonForTest(string tool)
    {
        var i = _catalog.FindIndex(g => g.Name == tool);
        return i < 0 ? null : _grantRows[i].RiskTextForTest;
    }

    public IReadOnlyList<string> TickedGrants
    {
        get
        {
            var granted = new List<string>();
            // Grant rows and catalog entries share an index, which holds because RebuildGrantRows
            // builds one row per catalog entry in catalog order. A row counts as granted only
            // while its box is both ticked and enabled, so a blocked grant drops out here without
            // losing its remembered tick.
            granted.AddRange(_catalog.Where((_, i) => _grantRows[i].IsChecked).Select(g => g.Name));
            return granted;
        }
    }

    public void SetGrants(IReadOnlyList<string>? stored)
    {
        for (var i = 0; i < _grantRows.Count; i++)
            _grantRows[i].IsChecked = stored is null || stored.Contains(_catalog[i].Name);
        ApplyGrantGating();
        UpdateHeaderChip();
    }

    /// <summary>
    /// Widens the grant list with the tools a plugin contributes and rebuilds the module
    /// ticks from the offered modules.
    /// </summary>
    public void SetToolCatalog(IReadOnlyList<ChatToolGrant> contributed,
        IReadOnlyList<ChatToolModule> modules, IReadOnlyList<string>? tickedModuleIds)
    {
        // The catalog is rebuilt from the built-ins each time rather than appended to, so calling
        // this twice never duplicates contributed grants, and ContributedGrants can rely on the
        // built-ins coming first.
        _catalog.Clear();
        _catalog.AddRange(ChatToolPolicy.Catalog);
        _catalog.AddRange(contributed);
        // Rows are rebuilt before gating runs below, because ApplyGrantGating walks _grantRows
        // against _catalog by index and the row count has just changed.
        RebuildGrantRows();

        _modules = modules;
        _moduleTicks.Children.Clear();
        foreach (var module in modules)
        {
            var tick = new CheckBox
            {
                Text = $"{module.ModuleId} — {module.Scope}",
                IsChecked = tickedModuleIds is not null && tickedModuleIds.Contains(module.ModuleId),
                FontSize = 11.5f,
                Bounds = SKRect.Create(0, 0, 0, ModuleRowHeight),
            };
            tick.CheckedChanged += _ =>
            {
                ApplyGrantGating();
                UpdateHeaderChip();
            };
            _moduleTicks.Children.Add(tick);
        }
        ApplyGrantGating();
        UpdateHeaderChip();
        Layout();
    }

    /// <summary>
    /// The grants a plugin contributed to this editor — exactly the catalog's tail past the
    /// built-ins.
    /// </summary>
    public IReadOnlyList<ChatToolGrant> ContributedGrants =>
        _catalog.Skip(ChatToolPolicy.Catalog.Count).ToList();

    /// <summary>Every module offered — ticked or not.</summary>
    public IReadOnlyList<string> OfferedModuleIds => _modules.Select(m => m.ModuleId).ToList();

    /// <summary>
    /// The modules this agent sees. <c>null</c> only when no modules are offered; otherwise
    /// the ticked set, <b>empty list included</b>.
    /// </summary>
    public IReadOnlyList<string>? TickedModuleIds =>
        _modules.Count == 0
            ? null
            : new List<string>(_modules
                .Where((_, i) => _moduleTicks.Children[i] is CheckBox b && b.IsChecked)
                .Select(m => m.ModuleId));

    public IReadOnlyList<CheckBox> ModuleTicksForTest
    {
        get
        {
            var boxes = new List<CheckBox>();
            boxes.AddRange(_moduleTicks.Children.OfType<CheckBox>());
            return boxes;
        }
    }

    /// <summary>A grant row's checkbox, for tests.</summary>
    public CheckBox? GrantTickForTest(string tool)
    {
        var i = _catalog.FindIndex(g => g.Name == tool);
        return i < 0 ? null : _grantRows[i].BoxForTest;
    }

    public string? ApprovalQuestionForTest(string tool)
    {
        var i = _catalog.FindIndex(g => g.Name == tool);
        return i < 0 ? null : _grantRows[i].Tooltip;
    }

    /// <summary>
    /// One row per catalog entry, each a tick, its plain-language risk line and — when the
    /// tool is not enabled app-wide — an "enable app-wide" link.
    /// Called again when the contributed grant list widens this screen
    /// (<see cref="SetToolCatalog"/>), since the row count changes.
    /// </summary>
    void RebuildGrantRows()
    {
        _grantRows.Clear();
        _grantsCard.Children.Clear();
        foreach (var grant in _catalog)
        {
            var row = new GrantRow(grant);
            // By name, read at click time — NOT by list index.
            row.EnableAppWideRequested += () => EnableAppWideRequested?.Invoke(grant.Name);
            row.CheckedChanged += UpdateHeaderChip;
            _grantRows.Add(row);
            _grantsCard.Children.Add(row);
        }
    }

    /// <summary>The runner tile selected for saving.</summary>
    public string? SelectedRunnerId =>
        _runners.ElementAtOrDefault(Runner.SelectedIndex)?.Id;

    public void SetRunners(IReadOnlyList<ChatAgentRunnerOption> runners, string? selectedId)
    {
        _runners = runners;
        Runner.Items.Clear();
        foreach (var runner in runners) Runner.Items.Add(runner.Name);

        // With no stored runner the first one is chosen. An unknown id gives FindIndex -1, which
        // Math.Max turns into 0, so the first runner is chosen then too. If the list is empty,
        // ElementAtOrDefault gives null and the reach caption and refusal stay blank.
        var index = selectedId is null
            ? 0
            : runners.ToList().FindIndex(r => r.Id == selectedId);
        Runner.SelectedIndex = Math.Max(0, index);
        ShowSelectedRunner();
    }

    /// <summary>The selected runner's reach caption and refusal, laid out.</summary>
    private void ShowSelectedRunner()
    {
        var selected = _runners.ElementAtOrDefault(Runner.SelectedIndex);
        _runnerReach.Text = selected?.ReachNote ?? "";
        _runnerRefusal.Message = selected?.Refusal ?? "";
        // This flag sets both the refusal bar's slot in LayoutAccess and the extra 80 in
        // AccessBodyHeight, so it must be set before Layout runs.
        _refusalShown = selected?.Refusal is { Length: > 0 };
        Layout();
    }

    /// <summary>Shows the save-time name error and brings the tab that holds the name field.</summary>
    public void ShowNameError(string message)
    {
        _nameError.Text = message;
        // The error is set first. If the Identity tab is already showing, the setter returns early
        // without laying out, so Layout is called again below.
        SelectedTab = ChatAgentEditorTab.Identity;
        Layout();
    }

    UiElement[] IdentityChildren => new UiElement[]
    {
        _nameLabel, Name, _nameError,
        _modelLabel, Model,
        _instructionsLabel, Instructions, _instructionsNote,
    };

    UiElement[] AccessChildren => new UiElement[]
    {
        _runnerLabel, Runner, _runnerReach, _runnerRefusal,
        _projectsLabel, _projectCard, _projectTicks, _defaultAgent, _defaultAgentNote,
        _toolsetsLabel, SolutionTools, FolderTools, _toolsetsNote,
        _modulesLabel, _modulesCard, _moduleTicks, _modulesNote,
        _grantsLabel, _grantsCard, _grantsNote,
        _skillsLabel, _skillsCard, _skillsTicks, _skillsNote,
    };

    void ApplyTab()
    {
        var identity = _tab == ChatAgentEditorTab.Identity;
        // Selection reads as text colour plus an accent underline — never a filled tab.
        _identityTab.TextColor = identity ? Theme.Current.Color.Text : Theme.Current.Color.TextMuted;
        _accessTab.TextColor = identity ? Theme.Current.Color.TextMuted : Theme.Current.Color.Text;
    }

    /// <summary>Which tab is showing — for the render probe's typed assertions.</summary>
    public bool IdentityTabIsSelected => _tab == ChatAgentEditorTab.Identity;

    /// <summary>The selected tab's realized bounds — for the render probe.</summary>
    public SKRect SelectedTabBounds => (IdentityTabIsSelected ? _identityTab : _accessTab).Bounds;

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        var underline = SelectedTabBounds;
        // Before the first layout the tab bounds are empty, so no underline is drawn.
        if (underline.Width <= 0) return;
        using var paint = new SKPaint { Color = Theme.Current.Color.Accent, Style = SKPaintStyle.Fill, IsAntialias = true };
        // The underline is a 2-pixel bar along the bottom edge of the selected tab's bounds. This
        // is the only cue for selection besides the text colour.
        canvas.DrawRect(SKRect.Create(underline.Left, underline.Bottom - 2, underline.Width, 2), paint);
    }

    static void Hide(IEnumerable<UiElement> children)
    {
        foreach (var child in children) child.ArrangeExact(SKRect.Empty);
    }

    void ApplyGrantGating()
    {
        // Only the project ticks count here, not _projects. In the constructor both are empty, so
        // every write grant starts out blocked as needing a project.
        var anyProject = _projectTicks.Children.OfType<CheckBox>().Any(b => b.IsChecked);
        var contributed = ContributedGrants;
        var tickedModules = TickedModuleIds ?? Array.Empty<string>();

        // Gating is recomputed from the ticks. A remembered tick is deliberately NOT
        // cleared here: reaching a project again finds the tool still granted.
        for (var i = 0; i < _grantRows.Count; i++)
        {
            var grant = _catalog[i];
            var module = grant.ModuleId;
            // Blocking reasons are ranked: module, then app-wide defaults, then project. Only the
            // first one that applies is shown on the row, but any of them blocks it.
            var offWithModule = module is not null && !tickedModules.Contains(module);
            var offWithApp = !_appWideEnabled.Contains(grant.Name);
            // Read-only tools never need a project. The contributed list is passed so that plugin
            // tools can be classed as read-only too.
            var offWithProject = !anyProject && !ChatToolPolicy.IsReadOnly(grant.Name, contributed);

            var risk = grant.ApprovalQuestion is null ? grant.Risk : grant.Risk + " · asks first";
            string? readsAs = offWithModule ? $"{risk} · module not ticked"
                            : offWithApp ? $"{risk} · not in your defaults"
                            : offWithProject ? $"{risk} · needs a project"
                            : risk;
            _grantRows[i].Gate(readsAs, blocked: offWithModule || offWithApp || offWithProject,
                offerAppWide: !offWithModule && offWithApp);
        }

        // Exactly one ticked project is needed, since the toggle makes this agent the default in a
        // single named project. With zero or two or more, the toggle is disabled and the note says
        // why.
        _defaultAgent.IsEnabled = _projectTicks.Children.OfType<CheckBox>().Count(b => b.IsChecked) == 1;
        _defaultAgentNote.Text = _defaultAgent.IsEnabled
            ? "New chats in that project start with this agent."
            : "Needs exactly one ticked project to name, so it sits disabled with its reason.";

        var ticked = _projectTicks.Children.OfType<CheckBox>()
            .Where(b => b.IsChecked).Select(b => b.Text).ToList();
        _scopeConsequence.Text = ticked.Count == 0
            ? "Read-only — writes need a project."
            : "Writes into: " + string.Join(", ", ticked) + " — their writable folders only.";

        _grantsNote.Text = anyProject
            ? "The catalog is closed at six — a tool with no row cannot be granted at all — and grants only ever NARROW your default toolset. Untick every project and the write grants are revoked on Save."
            : "GLOBAL — offered everywhere, including standalone chats. Write grants are disabled because permissions resolve against whatever project is active, so one would reach every folder you ever open.";
    }

    void UpdateHeaderChip()
    {
        // With no projects loaded the scope is 0, whatever the tick list holds.
        var scope = _projects.Count == 0 ? 0 : _projectTicks.Children.OfType<CheckBox>().Count(c => c.IsChecked);
        // Example: with 4 of 6 rows ticked and enabled, the chip reads "4 of 6 · " followed by the
        // scope text. Blocked grants are not counted, because TickedGrants goes through
        // GrantRow.IsChecked.
        _headerChip.Text = $"{TickedGrants.Count} of {_catalog.Count} · {AgentCardText.Scope(scope)}";
    }

    /// <summary>The editor's height for the selected tab.</summary>
    public float PreferredHeight
    {
        get
        {
            // Each term matches a step in LayoutIdentity: tab strip plus 12, then label plus 4,
            // field plus 2, error 14 plus a gap, label plus 4, instructions plus 8, and the note.
            // If that layout changes, this sum must change with it.
            if (_tab == ChatAgentEditorTab.Identity) return TabStripHeight + 12 + FieldLabelHeight + 4 + FieldHeight + 2 + 14 + RowGap + FieldLabelHeight + 4 + InstructionsHeight + 8 + NoteHeight;

            // Access's two columns are different heights; the taller one sets the tab's height.
            return TabStripHeight + 12 + AccessBodyHeight;
        }
    }

    /// <summary>
    /// Max over Access's two columns (left: runner with its reach caption and refusal;
    /// right: projects, scope consequence, default-agent toggle), plus the toolsets,
    /// modules and grants sections below them.
    /// </summary>
    private float AccessBodyHeight
    {
        get
        {
            // 22 is the label plus its 6-pixel gap. After the field and its 6-pixel gap, 36 is the
            // 32-pixel reach caption plus 4. 80 is the 76-pixel refusal bar plus 4, counted only
            // while the bar is shown, as in LayoutAccess.
            var left = 22 + FieldHeight + 6 + 36 + (_refusalShown ? 80 : 0);
            // 22 is the label plus its gap, then the card, then 8 plus the scope line and 4. 26 is
            // the toggle row and 36 is its 32-pixel note plus 4, matching the right-column steps
            // in LayoutAccess.
            var right = 22 + ProjectCardHeight
                + 8 + FieldLabelHeight + 4 + 26 + 36;
            // Toolsets sit in their own row between the columns and the grants card.
            return System.Math.Max(left, right) + RowGap
                + 92                               // toolsets label + two ticks + family caption
                + ModulesSectionHeight
                + 22 + GrantsCardHeight + 8 + 46  // grants label + card + caption
                + 8 + 22 + System.Math.Max(SkillRowHeight, _skills.Count * SkillRowHeight)
                + FieldLabelHeight + 8 + 46;      // skills label + card + caption
        }
    }

    /// <summary>
    /// The card never drops below one 30-pixel row. Example: 3 projects give 90 + 12 = 102, and 0
    /// projects give 30 + 12 = 42.
    /// </summary>
    private float ProjectCardHeight => System.Math.Max(30, _projects.Count * 30) + RowGap;
    /// <summary>
    /// FieldLabelHeight acts as the card's top and bottom padding here. The rows are placed 8
    /// pixels below the card's top.
    /// </summary>
    private float GrantsCardHeight => _grantRows.Count * GrantRowHeight + FieldLabelHeight;
    private float ModulesCardHeight => _modules.Count * ModuleRowHeight + FieldLabelHeight;

    /// <summary>
    /// With no modules offered, label, card and caption vanish together and the grants
    /// card that follows takes the slot.
    /// </summary>
    private float ModulesSectionHeight =>
        _modules.Count == 0 ? 0 : 22 + ModulesCardHeight + 8 + FieldHeight + 8; // label + card + caption

    /// <summary>
    /// Height is committed first from PreferredHeight, so the parent gets the right size. The
    /// arrange steps below use the same running offsets, and the two must be kept in step.
    /// </summary>
    public override void Layout()
    {
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, PreferredHeight));
        var left = Bounds.Left;
        var right = Bounds.Right;
        var y = Bounds.Top;

        using (var labelFont = Theme.Current.Typography.Font(13f))
        {
            var identityWidth = labelFont.MeasureText("Identity", null) + 20;
            var accessWidth = labelFont.MeasureText("Access", null) + 20;
            _identityTab.ArrangeExact(SKRect.Create(left, y, identityWidth, 30));
            _accessTab.ArrangeExact(SKRect.Create(left + identityWidth + 6, y, accessWidth, 30));

            using var captionFont = Theme.Current.Typography.Font(10.5f);
            _headerChip.Color = Theme.Current.Color.TextMuted;
            _headerChip.ArrangeExact(SKRect.Create(
                left + identityWidth + accessWidth + Pad, y + 6,
                captionFont.MeasureText(_headerChip.Text, null) + 14, Pad));
        }
        y += TabStripHeight + 12;

        if (_tab == ChatAgentEditorTab.Identity)
        {
            Hide(AccessChildren);
            // Hiding the containers alone is not enough: the grant rows and tick children are
            // arranged one by one, so each is collapsed to empty bounds and stops taking input
            // while Identity shows.
            foreach (var row in _grantRows) row.ArrangeExact(SKRect.Empty);
            foreach (var child in _projectTicks.Children) child.ArrangeExact(SKRect.Empty);
            foreach (var child in _skillsTicks.Children) child.ArrangeExact(SKRect.Empty);
            foreach (var child in _moduleTicks.Children) child.ArrangeExact(SKRect.Empty);
            LayoutIdentity(left, right, y);
        }
        else
        {
            // The off-tab children get empty bounds rather than being removed, so their state and
            // event handlers are kept across tab switches.
            Hide(IdentityChildren);
            LayoutAccess(left, right, y);
        }
        base.Layout();
    }

    private void LayoutIdentity(float left, float right, float y)
    {
        var half = (right - left - RowGap) / 2;

        _nameLabel.ArrangeExact(SKRect.Create(left, y, half, FieldLabelHeight));
        _modelLabel.ArrangeExact(SKRect.Create(left + half + RowGap, y, half, FieldLabelHeight));
        y += FieldLabelHeight + 4;
        Name.ArrangeExact(SKRect.Create(left, y, half, FieldHeight));
        Model.ArrangeExact(SKRect.Create(left + half + RowGap, y, half, FieldHeight));
        y += FieldHeight + 2;
        _nameError.ArrangeExact(SKRect.Create(left, y, half, 14));
        y += 14 + RowGap;

        _instructionsLabel.ArrangeExact(SKRect.Create(left, y, right - left, FieldLabelHeight));
        y += FieldLabelHeight + 4;
        Instructions.ArrangeExact(SKRect.Create(left, y, right - left, InstructionsHeight));
        y += InstructionsHeight + 8;
        _instructionsNote.ArrangeExact(SKRect.Create(left, y, right - left, NoteHeight));
    }

    private void LayoutAccess(float left, float right, float y)
    {
        var columnGap = 24f;
        var half = (right - left - columnGap) / 2;
        var rightLeft = left + half + columnGap;

        // Left: runner.
        var leftY = y;
        _runnerLabel.ArrangeExact(SKRect.Create(left, leftY, half, FieldLabelHeight));
        leftY += FieldLabelHeight + 6;
        Runner.ArrangeExact(SKRect.Create(left, leftY, half, FieldHeight));
        leftY += FieldHeight + 6;
        _runnerReach.ArrangeExact(SKRect.Create(left, leftY, half, 32));
        leftY += 32 + 4;
        _runnerRefusal.ArrangeExact(_refusalShown ? SKRect.Create(left, leftY, half, 76) : SKRect.Empty);
        leftY += _refusalShown ? 76 + 4 : 0;

        var rightY = y;
        _projectsLabel.ArrangeExact(SKRect.Create(rightLeft, rightY, half, FieldLabelHeight));
        rightY += FieldLabelHeight + 6;
        var projectHeight = ProjectCardHeight;
        _projectCard.ArrangeExact(SKRect.Create(rightLeft, rightY, half, projectHeight));
        _projectTicks.ArrangeExact(SKRect.Create(rightLeft + RowGap, rightY + 6, half - RowGap * 2, projectHeight - RowGap));
        // Only the size is set on the ticks. Their position comes from the stack panel when
        // base.Layout runs.
        foreach (var tick in _projectTicks.Children)
            tick.Bounds = SKRect.Create(0, 0, half - RowGap * 2, 30);
        rightY += projectHeight + 8;
        _scopeConsequence.ArrangeExact(SKRect.Create(rightLeft, rightY, half, FieldLabelHeight));
        rightY += FieldLabelHeight + 4;
        _defaultAgent.ArrangeExact(SKRect.Create(rightLeft, rightY, half, 22));
        rightY += 26;
        _defaultAgentNote.ArrangeExact(SKRect.Create(rightLeft, rightY, half, 32));
        rightY += 32 + 4;

        // The sections below start under whichever column is taller, as AccessBodyHeight assumes.
        y = System.Math.Max(leftY, rightY) + RowGap;

        _toolsetsLabel.ArrangeExact(SKRect.Create(left, y, right - left, FieldLabelHeight));
        y += FieldLabelHeight + 8;
        SolutionTools.ArrangeExact(SKRect.Create(left, y, half, 22));
        FolderTools.ArrangeExact(SKRect.Create(left + half + RowGap, y, half, 22));
        y += 26;
        _toolsetsNote.ArrangeExact(SKRect.Create(left, y, right - left, FieldHeight));
        y += FieldHeight + 8;

        if (_modules.Count == 0)
        {
            // With no modules offered, the whole section collapses and the grants label takes its
            // y position, matching the 0 from ModulesSectionHeight.
            Hide(new UiElement[] { _modulesLabel, _modulesCard, _moduleTicks, _modulesNote });
        }
        else
        {
            _modulesLabel.ArrangeExact(SKRect.Create(left, y, right - left, FieldLabelHeight));
            y += FieldLabelHeight + 6;
            var moduleHeight = ModulesCardHeight;
            _modulesCard.ArrangeExact(SKRect.Create(left, y, right - left, moduleHeight));
            _moduleTicks.ArrangeExact(SKRect.Create(left + RowGap, y + 8, right - left - RowGap * 2, moduleHeight - FieldLabelHeight));
            foreach (var tick in _moduleTicks.Children)
                tick.Bounds = SKRect.Create(0, 0, right - left - RowGap * 2, ModuleRowHeight);
            y += moduleHeight + 8;
            _modulesNote.ArrangeExact(SKRect.Create(left, y, right - left, FieldHeight));
            y += FieldHeight + 8;
        }

        _grantsLabel.ArrangeExact(SKRect.Create(left, y, right - left, FieldLabelHeight));
        y += FieldLabelHeight + 6;
        var rows = GrantsCardHeight;
        _grantsCard.ArrangeExact(SKRect.Create(left, y, right - left, rows));
        for (var i = 0; i < _grantRows.Count; i++)
            _grantRows[i].ArrangeExact(SKRect.Create(
                left + RowGap, y + 8 + i * GrantRowHeight, right - left - RowGap * 2, GrantRowHeight));
        y += rows + 8;
        _grantsNote.ArrangeExact(SKRect.Create(left, y, right - left, 46));
        y += 54;

        _skillsLabel.ArrangeExact(SKRect.Create(left, y, right - left, FieldLabelHeight));
        y += FieldLabelHeight + 6;
        // At least one row is reserved, so an empty skills list still shows a card.
        // AccessBodyHeight counts this section with the same sizes.
        var skillHeight = System.Math.Max(SkillRowHeight, _skills.Count * SkillRowHeight) + FieldLabelHeight;
        _skillsCard.ArrangeExact(SKRect.Create(left, y, right - left, skillHeight));
        _skillsTicks.ArrangeExact(SKRect.Create(left + RowGap, y + 8, right - left - RowGap * 2, skillHeight - FieldLabelHeight));
        foreach (var tick in _skillsTicks.Children)
            tick.Bounds = SKRect.Create(0, 0, right - left - RowGap * 2, SkillRowHeight);
        y += skillHeight + 8;
        _skillsNote.ArrangeExact(SKRect.Create(left, y, right - left, 46));
    }

    Button TabButton(string text, ChatAgentEditorTab tab)
    {
        var button = new Button { Text = text, Variant = ButtonVariant.Tertiary,
            FontSize = 13f };
        button.Clicked += () => SelectedTab = tab;
        return button;
    }

    static Label FieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 11.5f,
        Color = Theme.Current.Color.TextMuted,
        Bounds = SKRect.Create(0, 0, 0, FieldLabelHeight),
    };

    static Label SectionLabel(string text) => new()
    {
        Text = text,
        FontSize = 11f,
        Color = Theme.Current.Color.TextMuted,
        Bounds = SKRect.Create(0, 0, 0, FieldLabelHeight),
    };

    static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 10.5f,
        Color = Theme.Current.Color.TextDisabled,
        LineSpacing = 1.5f,
    };

    /// <summary>
    /// A flat card surface for the tick lists: rounded, not elevated, unpadded, stacking its
    /// children and filled with the disabled-control colour.
    /// </summary>
    sealed class BorderedSurface : Card
    {
        public BorderedSurface()
        {
            CornerRadius = 8;
            Elevated = false;
            Padding = 0;
        }

        public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Stack;

        protected override SKColor ResolveBackground(ThemeData theme) =>
            theme.Color.ControlDisabled;
    }

    /// <summary>
    /// CheckBox plus its plain-language risk line — the checkbox's own label says what the
    /// tool does; this line says what ticking it costs, in words.
    /// </summary>
    sealed class GrantRow : Panel
    {
        private readonly CheckBox _box;
        private readonly Label _risk;
        private readonly HyperlinkButton _appWide;

        public GrantRow(ChatToolGrant grant)
        {
            _box = new CheckBox { Text = grant.Name, FontSize = 11.5f, IsChecked = true };
            Tooltip = grant.ApprovalQuestion;
            _box.CheckedChanged += _ => CheckedChanged?.Invoke();

            _risk = new Label { Text = grant.Risk, FontSize = 10.5f };
            _appWide = new HyperlinkButton { Text = "Enable app-wide", FontSize = 10.5f };
            _appWide.Clicked += () => EnableAppWideRequested?.Invoke();

            Children.Add(_box);
            Children.Add(_risk);
        }

        public event Action? CheckedChanged;
        public event Action? EnableAppWideRequested;

        /// <summary>The enable-app-wide link while it is shown, otherwise <c>null</c>. See <see cref="Gate"/>.</summary>
        public HyperlinkButton? AppWideLinkForTest => Children.Contains(_appWide) ? _appWide : null;
        public string RiskTextForTest => _risk.Text;

        /// <summary>The row's own checkbox, exposed for the render probe to drive its handler.</summary>
        public CheckBox BoxForTest => _box;

        public bool IsChecked
        {
            // A disabled box reads as not granted, while its stored tick is kept for when the
            // block lifts.
            get => _box.IsChecked && _box.IsEnabled;
            set => _box.IsChecked = value;
        }

        /// <summary>
        /// Shows why a granted tool reads disabled. <paramref name="offerAppWide"/> attaches
        /// the enable-app-wide link only where flipping the app-wide toggle would help.
        ///
        /// **Why the tick is not cleared:** a blocked grant is disabled with its reason, so
        /// it stays remembered and cannot fire.
        /// </summary>
        public void Gate(string risk, bool blocked, bool offerAppWide)
        {
            _box.IsEnabled = !blocked;
            _risk.Text = risk;
            // The colour is chosen by the risk text's prefix. Blocked rows are dimmed, read-only
            // rows are muted, and every other row uses the pass colour.
            _risk.Color = blocked ? Theme.Current.Color.TextDisabled
                        : risk.StartsWith("read-only", StringComparison.Ordinal)
                            ? Theme.Current.Color.TextMuted
                            : Theme.Current.Color.StatusPassText;
            // The link is added or removed rather than hidden, so AppWideLinkForTest and the row's
            // Layout can use membership in Children as the test for whether it is shown.
            if (offerAppWide && !Children.Contains(_appWide)) Children.Add(_appWide);
            else if (!offerAppWide) Children.Remove(_appWide);
        }

        public override void Layout()
        {
            // A collapsed row must NOT keep offering its checkbox, risk caption and
            // enable-app-wide link.
            if (Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                foreach (var child in Children) child.ArrangeExact(SKRect.Empty);
                return;
            }

            // The widths are fixed: the box gets 150, the risk text starts at 162 with width 220,
            // and the link is right-aligned at 110. Long risk text is not widened to fit.
            _box.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.MidY - 9, 150, ChatAgentEditor.Pad));
            _risk.ArrangeExact(SKRect.Create(Bounds.Left + 162, Bounds.MidY - 8, 220, ChatAgentEditor.FieldLabelHeight));
            if (Children.Contains(_appWide))
                _appWide.ArrangeExact(SKRect.Create(Bounds.Right - 110, Bounds.MidY - 9, 110, ChatAgentEditor.Pad));
            base.Layout();
        }
    }
}
