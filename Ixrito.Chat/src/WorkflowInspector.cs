using SkiaSharp;
using Ixrito;
using Ixrito.Markup;

namespace Ixrito.Chat;

/// <summary>
/// The right rail of the Workflows page: the selected step's title, detail and — for a
/// Condition — its cases, each case being a labelled edge. Empty until something is
/// selected. Edits the shared <see cref="WorkflowGraph"/> in place and reports them.
/// </summary>
public sealed class WorkflowInspector : Panel
{
    readonly Label _heading = new() { FontSize = 13 };
    readonly Label _empty = new() { FontSize = 11.5f, Text = "Select a step to edit its properties." };
    string? _nodeId;
    string? _edgeId;
    WorkflowSummary _summary;
    bool _nothingOpen;
    bool _pickerActive;
    bool _applying;

    // ── Document header: the open workflow's own name, description and file ──
    // Visible while a workflow is open and nothing is selected — the graph's
    // identity is edited here.

    /// <summary>The field colour for the inspector's own field labels — Title, Detail,
    /// Cases, and the workflow panel's Name/Description/File. Exposed for UI tests.</summary>
    public static readonly SKColor FieldLabelColor = new(0xFF8A8F97u);

    readonly Label _wfHeading = new() { FontSize = 13, Text = "Workflow", Bold = true };
    readonly Label _wfNameLabel = new() { FontSize = 10.5f, Text = "Name" };
    readonly TextBox _wfName = new();
    readonly Label _wfDescriptionLabel = new() { FontSize = 10.5f, Text = "Description" };
    readonly TextArea _wfDescription = new() { WordWrap = true };
    readonly Label _wfFileLabel = new() { FontSize = 10.5f, Text = "File" };
    readonly MonoLine _wfFile = new() { FontSize = 10.5f };
    readonly Label _wfCounts = new() { FontSize = 11 };

    readonly Label _titleLabel = new() { FontSize = 10.5f, Text = "Name" };
    readonly TextBox _title = new();
    readonly Label _detailLabel = new() { FontSize = 10.5f };
    readonly TextBox _detail = new();

    /// <summary>The Detail picker: shown instead of the free-text `_detail` field when
    /// the selected step's kind has live references to pick from (Agent, Tool,
    /// SubWorkflow). A stale step value that no longer resolves is shown as a
    /// "not found" row rather than silently dropped.</summary>
    readonly ComboBox _detailPicker = new() { FontSize = 13 };
    List<WorkflowReferenceOption> _pickerOptions = new();

    /// <summary>Supplies the workflow agents offered as an Agent step's reference.
    /// Empty when no workflow is open or none are defined.</summary>
    public Func<IReadOnlyList<WorkflowReferenceOption>> AgentOptions { get; set; } =
        () => Array.Empty<WorkflowReferenceOption>();

    /// <summary>Supplies the workflow tools offered as a Tool step's reference.</summary>
    public Func<IReadOnlyList<WorkflowReferenceOption>> ToolOptions { get; set; } =
        () => Array.Empty<WorkflowReferenceOption>();

    /// <summary>Supplies the other documents a SubWorkflow step can reference.</summary>
    public Func<IReadOnlyList<WorkflowReferenceOption>> WorkflowOptions { get; set; } =
        () => Array.Empty<WorkflowReferenceOption>();

    /// <summary>Index of the not-found placeholder row, or -1 — lets a selection of it
    /// show as "no longer defined" instead of picking it back as a valid choice.</summary>
    int _pickerNotFoundIndex = -1;

    readonly Label _casesHeading = new() { FontSize = 10.5f, Text = "Cases — first match wins" };
    readonly Ixrito.StackPanel _cases = new() { Spacing = 4f, Padding = 0f, AutoSize = true, StretchCross = true };
    WorkflowGraph _graph = new();

    public WorkflowInspector()
    {
        // The UI-elements label rule: 10.5 pt for every label here, including the
        // section/subheading ones (the Cases heading included) — no larger headings.
        _casesHeading.FontSize = 10.5f;
        // Nothing in this panel is primary information — the label buttons need to read
        // as what they are — so content labels take the muted font colour.
        foreach (var l in new[] { _titleLabel, _detailLabel, _casesHeading, _wfNameLabel, _wfDescriptionLabel, _wfFileLabel })
            l.Color = FieldLabelColor;

        Children.Add(_heading);
        Children.Add(_empty);
        Children.Add(_wfHeading);
        Children.Add(_wfNameLabel);
        Children.Add(_wfName);
        Children.Add(_wfDescriptionLabel);
        Children.Add(_wfDescription);
        Children.Add(_wfFileLabel);
        Children.Add(_wfFile);
        Children.Add(_wfCounts);
        _wfName.TextChanged += text => CommitWorkflow(
            s =>
            {
                // The change is made on a local and returned. CommitWorkflow then stores the
                // returned value as the held summary.
                var copy = s;
                copy.Name = text;
                return copy;
            },
            coalesceKey: "workflow-name");
        _wfDescription.TextChanged += text => CommitWorkflow(
            s =>
            {
                var copy = s;
                copy.Description = text;
                return copy;
            },
            coalesceKey: "workflow-description");
        Children.Add(_titleLabel);
        Children.Add(_title);
        Children.Add(_detailLabel);
        Children.Add(_detail);
        Children.Add(_casesHeading);
        Children.Add(_cases);
        Children.Add(_detailPicker);
        // The key is built when each keystroke fires and includes the node id. Edits to the same
        // field of the same step share one key, so they can coalesce, while another step's edits
        // get a different key.
        _title.TextChanged += text =>
        {
            if (_edgeId is not null) CommitEdge(text);
            else Commit(n => n.Title = text, coalesceKey: "title:" + _nodeId);
        };
        _detail.TextChanged += text =>
        {
            if (_edgeId is not null) CommitEdge(text);
            else Commit(n => n.Detail = text, coalesceKey: "detail:" + _nodeId);
        };
        _detailPicker.SelectionChanged += index =>
        {
            // The error state is set before the range check. Selecting nothing (-1) or the
            // not-found row both show as an error.
            _detailPicker.IsError = index < 0 || index == _pickerNotFoundIndex;
            // A -1 or out-of-range index commits nothing. Picking the not-found row commits its
            // id, which is the step's current value, so Detail stays the same.
            if (index < 0 || index >= _pickerOptions.Count) return;
            var id = _pickerOptions[index].Id;
            Commit(n => n.Detail = id, coalesceKey: "detail:" + _nodeId);
        };
    }

    public event Action<WorkflowEdit>? Edited;

    /// <summary>Fires when the Workflow-panel Name/Description change, carrying the full
    /// updated summary — unlike <see cref="Edited"/>, which only reports that an edit
    /// happened.</summary>
    public event Action<WorkflowSummary>? WorkflowEdited;

    /// <summary>True when no workflow is open at all — switches the bare panel from its
    /// "select a step" notice to a "New workflow" prompt.</summary>
    public bool NothingOpen
    {
        get => _nothingOpen;
        // Changing this switches between the "New workflow" notice and the header panel, so the
        // panel is refilled and laid out again.
        set { _nothingOpen = value; Apply(); Layout(); }
    }

    /// <summary>The open workflow's document summary, shown in the panel shown when
    /// nothing on the canvas is selected.</summary>
    public WorkflowSummary Summary
    {
        get => _summary;
        // A new summary refreshes the header fields and counts right away. Those Text sets do not
        // echo back, thanks to the _applying guard.
        set { _summary = value; Apply(); Layout(); }
    }

    /// <summary>Applies a prompt-independent workflow-level edit (Name/Description) to
    /// the held summary and reports it, guarded by <see cref="_applying"/> so a refresh
    /// of this panel's own fields never echoes back as a user edit.</summary>
    void CommitWorkflow(Func<WorkflowSummary, WorkflowSummary> change, string coalesceKey)
    {
        if (_applying) return;
        // The updated summary is stored before either event fires, so handlers that read Summary
        // see the new values. WorkflowEdited carries the data, and Edited reports the step under
        // the given key.
        _summary = change(_summary!);
        WorkflowEdited?.Invoke(_summary);
        Edited?.Invoke(new WorkflowEdit(WorkflowEditKind.SetProperty, coalesceKey, "Edit workflow"));
    }

    /// <summary>The heading text, for tests: the step's <em>kind</em>, with an empty
    /// string when nothing is selected.</summary>
    public string HeadingForTest => _heading.Text;
    /// <summary>The heading label element, for tests that need its resolved bounds.</summary>
    public Label HeadingLabelForTest => _heading;
    public Label TitleLabelForTest => _titleLabel;
    public Label DetailLabelForTest => _detailLabel;
    public TextBox TitleFieldForTest => _title;
    public TextBox DetailFieldForTest => _detail;
    public ComboBox DetailPickerForTest => _detailPicker;
    /// <summary>Whether the Detail row is currently showing the reference picker, rather
    /// than the plain free-text field. Exposed for UI tests.</summary>
    public bool DetailIsPickerForTest => _pickerActive;
    /// <summary>The picker's currently selected reference id, or <c>null</c> for none.
    /// Exposed for UI tests.</summary>
    public string? DetailReferenceForTest =>
        _pickerActive && _detailPicker.SelectedIndex >= 0 && _detailPicker.SelectedIndex < _pickerOptions.Count
            ? _pickerOptions[_detailPicker.SelectedIndex].Id : null;
    public IReadOnlyList<string> CaseLinesForTest =>
        [.. _cases.Children.OfType<Label>().Select(l => l.Text)];

    public void Show(WorkflowGraph graph, WorkflowSelection selection)
    {
        _graph = graph;
        // Only a lone node with no edges selected counts as a step selection, and only a lone edge
        // with no nodes counts as a connection selection. Multi-selections and mixed selections
        // leave both ids null, so the panel falls back to the workflow header.
        _nodeId = selection.NodeIds.Count == 1 && selection.EdgeIds.Count == 0 ? selection.NodeIds[0] : null;
        _edgeId = selection.EdgeIds.Count == 1 && selection.NodeIds.Count == 0 ? selection.EdgeIds[0] : null;
        Apply();
        // Bounds depend on which fields are in use and on the new text, so the panel is laid out
        // again after every Show.
        Layout();  // a label's height depends on the text it carries
    }

    void Apply()
    {
        // Refreshing the fields sets their Text, which raises TextChanged. While this flag is up,
        // Commit and CommitWorkflow return early, so a refresh is never reported as a user edit.
        // The finally block lowers the flag even if ApplyCore throws.
        _applying = true;
        try { ApplyCore(); }
        finally { _applying = false; }
    }

    void ApplyCore()
    {
        // Rebuilt from scratch: the case rows are project-specific and their count changes with the graph.
        _cases.Children.Clear();
        // The flag is reset on each refresh. Only a step whose kind has an options provider turns
        // it back on.
        _pickerActive = false;

        var node = _graph.Node(_nodeId);
        if (node is not null)
        {
            _heading.Text = KindLabel(node.Kind);
            _title.Text = node.Title;
            _detailLabel.Text = DetailLabel(node.Kind);
            // The provider is called on every refresh, so the list reflects the agents, tools or
            // workflows defined at that moment.
            var offered = OptionsFor(node.Kind);
            if (offered is not null)
            {
                _pickerActive = true;
                // The free-text field is hidden while the picker is active. Clearing it keeps it
                // from holding another step's text.
                _detail.Text = "";
                PopulatePicker(offered(), node.Detail, node.Kind);
            }
            else
            {
                _detail.Text = node.Detail;
            }
            if (node.Kind == WorkflowStepKind.Condition)
                BuildCases(node);
            return;
        }
        var edge = _graph.Edge(_edgeId);
        if (edge is not null)
        {
            _heading.Text = "Connection";
            // While an edge is selected, edits to this field go to the edge's condition.
            _title.Text = edge.Condition;             // doubles as the line's label in the workbench
            _detailLabel.Text = "Condition";
            _detail.Text = "";
            return;
        }

        _heading.Text = "";
        _title.Text = "";
        _detail.Text = "";

        // The document header — no individual step selected, but a workflow (or none)
        // is still open, so the panel shows the graph's own name/description instead of
        // just "Select a step to edit its properties."
        if (_nothingOpen)
        {
            _empty.Text = "No workflow open — New workflow creates the first.";
            _wfName.Text = "";
            _wfDescription.Text = "";
            _wfFile.Text = "";
            _wfCounts.Text = "";
        }
        else
        {
            _empty.Text = "Select a step to edit its properties.";
            _wfName.Text = _summary.Name;
            _wfDescription.Text = _summary.Description;
            _wfFile.Text = _summary.FilePath;
            _wfCounts.Text = CountsLine(_summary);
        }
    }

    /// <summary>Formats the document-summary counts line — static so a test can
    /// exercise the singular/plural rules without round-tripping through layout.</summary>
    public static string CountsLine(WorkflowSummary s)
    {
        // Each count picks a singular or plural noun on its own. Warnings are appended only when
        // there are more than zero. For example, 1 step, 3 edges and 0 warnings gives "1 step · 3
        // edges", and 2 warnings adds " · 2 warnings".
        var counts = $"{s.StepCount} {(s.StepCount == 1 ? "step" : "steps")} · "
            + $"{s.EdgeCount} {(s.EdgeCount == 1 ? "edge" : "edges")}";
        return s.WarningCount > 0
            ? $"{counts} · {s.WarningCount} {(s.WarningCount == 1 ? "warning" : "warnings")}"
            : counts;
    }

    /// <summary>Lists the node's outgoing edges as "label -> target" rows, with a closing warning if none is unconditional.</summary>
    void BuildCases(WorkflowGraphNode node)
    {
        var outgoing = _graph.Edges.Where(e => e.From.NodeId == node.Id).ToList();
        int n = 1;
        // Conditional edges are listed first and numbered from 1 in graph edge order.
        // Unconditional ones follow as "otherwise" rows. For example, two conditional edges and
        // one unconditional edge give rows 1, 2 and "otherwise".
        foreach (var edge in outgoing.Where(e => !string.IsNullOrWhiteSpace(e.Condition)))
            _cases.Children.Add(CaseRow($"{n++}  {edge.Condition}  ->  {TargetName(edge)}"));
        foreach (var edge in outgoing.Where(e => string.IsNullOrWhiteSpace(e.Condition)))
            _cases.Children.Add(CaseRow($"°  otherwise  ->  {TargetName(edge)}"));
        // This warning row is added only when no outgoing edge has a blank condition, including
        // when there are no outgoing edges at all.
        if (!outgoing.Any(e => string.IsNullOrWhiteSpace(e.Condition)))
            _cases.Children.Add(CaseRow("°  no default — a message matching no case would get stuck"));
    }

    static Label CaseRow(string text) => new() { FontSize = 11, Text = text, Bounds = new SKRect(0, 0, 0, 18) };

    string TargetName(WorkflowGraphEdge edge)
    {
        var target = _graph.Node(edge.To.NodeId);
        // If the target node is missing or has a blank title, the row shows the raw node id
        // instead.
        return target is null || string.IsNullOrWhiteSpace(target.Title) ? edge.To.NodeId : target.Title;
    }

    void Commit(Action<WorkflowGraphNode> change, string coalesceKey)
    {
        if (_applying) return;
        if (_graph.Node(_nodeId) is not { } node) return;
        change(node);
        Edited?.Invoke(new WorkflowEdit(WorkflowEditKind.SetProperty, coalesceKey, "Edit step"));
    }

    void CommitEdge(string condition)
    {
        if (_applying) return;
        if (_graph.Edge(_edgeId) is not { } edge) return;
        edge.Condition = condition;
        Edited?.Invoke(new WorkflowEdit(WorkflowEditKind.SetProperty, "condition:" + _edgeId, "Edit connection"));
    }

    /// <summary>The kind's options provider, or null for kinds whose Detail is free text.</summary>
    Func<IReadOnlyList<WorkflowReferenceOption>>? OptionsFor(WorkflowStepKind kind) => kind switch
    {
        WorkflowStepKind.Agent => AgentOptions,
        WorkflowStepKind.Tool => ToolOptions,
        WorkflowStepKind.SubWorkflow => WorkflowOptions,
        _ => null,
    };

    /// <summary>Fills the picker for a kind's offered references, surfacing a selection
    /// that no longer matches any offered option as a visible dangling row rather than
    /// silently clearing it.</summary>
    void PopulatePicker(IReadOnlyList<WorkflowReferenceOption> offered, string current, WorkflowStepKind kind)
    {
        var options = new List<WorkflowReferenceOption>(offered);
        _pickerNotFoundIndex = -1;
        // An empty Detail means nothing is chosen, and no placeholder row is added for it. With
        // offered ids "a" and "b" and current "c", the list becomes a, b, "c (not found)", and
        // _pickerNotFoundIndex is 2.
        if (current.Length > 0 && options.All(o => o.Id != current))
        {
            options.Add(new WorkflowReferenceOption(current, current + " (not found)"));
            _pickerNotFoundIndex = options.Count - 1;
        }
        _pickerOptions = options;

        _detailPicker.Items.Clear();
        _detailPicker.Items.AddRange(options.Select(o => o.Label));
        // Any kind not listed here falls back to the tool prompt. Only Agent, Tool and SubWorkflow
        // reach this method.
        _detailPicker.Placeholder = kind switch
        {
            WorkflowStepKind.Agent => "Choose an agent…",
            WorkflowStepKind.SubWorkflow => "Choose a workflow…",
            _ => "Choose a tool…",
        };
        // This is -1 when current is empty, so the picker shows its placeholder and is flagged as
        // an error.
        var selected = options.FindIndex(o => o.Id == current);
        _detailPicker.SelectedIndex = selected;
        _detailPicker.IsError = selected < 0 || selected == _pickerNotFoundIndex;
    }

    public override void Layout()
    {
        // There is a 14-unit inset on each side. The width is clamped at 0, so a narrow panel
        // never gets a negative width.
        float x = Bounds.Left + 14, width = Math.Max(0, Bounds.Width - 28);
        float y = Bounds.Top + 14;

        // Layout keys off the heading text, which ApplyCore leaves empty when nothing is selected.
        // Apply must therefore run before Layout, and every setter and Show call both, in that
        // order.
        var pickingSomething = _heading.Text.Length > 0;
        _heading.Bounds = SKRect.Create(x, y, width, pickingSomething ? 20 : 0);
        if (!pickingSomething)
        {
            // Every step field is collapsed to an empty rect so that only the header panel or the
            // notice takes up space.
            _titleLabel.Bounds = _detailLabel.Bounds = _casesHeading.Bounds = SKRect.Empty;
            _title.Bounds = _detail.Bounds = _detailPicker.Bounds = _cases.Bounds = SKRect.Empty;
            if (_nothingOpen)
            {
                HideWorkflowPanel();
                // With no workflow open, only the notice is placed, at the top where the heading
                // would go.
                _empty.Bounds = SKRect.Create(x, y, width, 34);
            }
            else
            {
                LayoutWorkflowPanel(x, y, width);
            }
            base.Layout();
            return;
        }

        _empty.Bounds = SKRect.Empty;
        HideWorkflowPanel();
        // The 20-unit heading plus a 12-unit gap come before the first field.
        y += 32;
        _titleLabel.Bounds = SKRect.Create(x, y, width, 16); y += 20;
        _title.Bounds = SKRect.Create(x, y, width, 28); y += 40;
        _detailLabel.Bounds = SKRect.Create(x, y, width, 16); y += 20;
        if (_pickerActive)
        {
            _detailPicker.Bounds = SKRect.Create(x, y, width, 28);
            _detail.Bounds = SKRect.Empty;
        }
        else
        {
            _detail.Bounds = SKRect.Create(x, y, width, 28);
            _detailPicker.Bounds = SKRect.Empty;
        }
        // The 28-unit Detail row plus a 16-unit gap come before Cases, whichever control is shown.
        y += 44;

        // Cases exist only for Condition steps, so this count doubles as the visibility test.
        bool casesVisible = _cases.Children.Count > 0;  // Condition nodes only
        _casesHeading.Bounds = casesVisible ? SKRect.Create(x, y, width, 16) : SKRect.Empty; y += casesVisible ? 22 : 0;
        // The case list fills the rest of the panel down to a 14-unit bottom inset. Its height is
        // clamped at 0 when the fields already reach past the bottom.
        _cases.Bounds = casesVisible
            ? SKRect.Create(x, y, width, Math.Max(0, Bounds.Bottom - y - 14))
            : SKRect.Empty;

        base.Layout();
    }

    void LayoutWorkflowPanel(float x, float y, float width)
    {
        _wfHeading.Bounds = SKRect.Create(x, y, width, 20); y += 34;
        _wfNameLabel.Bounds = SKRect.Create(x, y, width, 16); y += 20;
        _wfName.Bounds = SKRect.Create(x, y, width, 30); y += 42;
        _wfDescriptionLabel.Bounds = SKRect.Create(x, y, width, 16); y += 20;
        _wfDescription.Bounds = SKRect.Create(x, y, width, 66); y += 78;
        _wfFileLabel.Bounds = SKRect.Create(x, y, width, 16); y += 20;
        _wfFile.Bounds = SKRect.Create(x, y, width, 16); y += 28;
        _wfCounts.Bounds = SKRect.Create(x, y, width, 16); y += 30;
        // The "select a step" notice sits below the counts line, after the header fields.
        _empty.Bounds = SKRect.Create(x, y, width, 18);
    }

    void HideWorkflowPanel()
    {
        _wfHeading.Bounds = _wfNameLabel.Bounds = _wfName.Bounds = SKRect.Empty;
        _wfDescriptionLabel.Bounds = _wfDescription.Bounds = SKRect.Empty;
        _wfFileLabel.Bounds = _wfFile.Bounds = _wfCounts.Bounds = SKRect.Empty;
    }

    /// <summary>The open workflow's own Name field, for tests.</summary>
    public TextBox WorkflowNameFieldForTest => _wfName;
    /// <summary>The open workflow's own Description editor, for tests.</summary>
    public TextArea WorkflowDescriptionFieldForTest => _wfDescription;
    /// <summary>The workflow's file path, for tests.</summary>
    public string WorkflowFileForTest => _wfFile.Text;
    /// <summary>The document-summary counts line, for tests.</summary>
    public string WorkflowCountsForTest => _wfCounts.Text;

    /// <summary>
    /// Any kind not listed here, Output included, is labelled "Output".
    /// </summary>
    static string KindLabel(WorkflowStepKind kind) => kind switch
    {
        WorkflowStepKind.Agent => "Agent",
        WorkflowStepKind.Tool => "Tool",
        WorkflowStepKind.Condition => "Condition",
        WorkflowStepKind.Approval => "Approval",
        WorkflowStepKind.FanOut => "Fan out",
        WorkflowStepKind.FanIn => "Fan in",
        WorkflowStepKind.SetVariable => "Set variable",
        WorkflowStepKind.SubWorkflow => "Sub-workflow",
        _ => "Output"
    };

    /// <summary>What the Detail box means for the kind — it is genuinely free text for some kinds, so say so.</summary>
    static string DetailLabel(WorkflowStepKind kind) => kind switch
    {
        WorkflowStepKind.Agent => "Agent",
        WorkflowStepKind.Tool => "Tool",
        WorkflowStepKind.Approval => "Question shown to the person",
        WorkflowStepKind.SetVariable => "Variable name",
        WorkflowStepKind.SubWorkflow => "Workflow",
        WorkflowStepKind.Output => "Returns",
        _ => "Detail"
    };
}
