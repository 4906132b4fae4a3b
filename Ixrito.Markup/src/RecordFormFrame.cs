using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>A Tabular record's main form (ADR-0068): the patterns/entity-main-form head
/// — header, one tab strip, one body, footer — held as a PatternFrameV2 instance, so
/// instanced components resolve per surface (the spec's Known limits (component
/// instancing)). Body opens one column wide (the trustee rule) and versions of this form
/// fill it through ShowBody, spanning down as a column reaches 1200.</summary>
public sealed class RecordFormFrame
{
    private readonly PatternFrameV2 _frame;
    private readonly TabControl _tabs;
    private UiElement _body;

    /// <summary>A not-empty confirm's prompt; the standing Btns pair is the frame's one
    /// rule (AK-512) and the subject names what the operator is leaving.</summary>
    public const string DiscardTitle = "Discard changes?";

    /// <summary>The standing anatomy's only two notes on a not-empty dialog — re-stated
    /// here so the spec's assertions are these methods', not retyped literals.</summary>
    public static readonly IReadOnlyList<string> DiscardButtons = ["Keep editing", "Discard"];
    private bool _saveNeedsChange;
    private readonly Dictionary<Grid, List<(UiElement Tile, int Width)>> _sections = [];
    private readonly List<UiElement> _tracked = [];

    private RecordFormFrame(PatternFrameV2 frame, TabControl tabs, UiElement body)
    {
        _frame = frame;
        _tabs = tabs;
        _body = body;
    }

    /// <inheritdoc cref="TabularGridFrame.RecordNoun"/>
    public string RecordNoun { get; set; } = "record";

    /// <summary>The tab strip (ADR-0069). Its order and selection survive a body swap
    /// (AK-845) by the strip existing once and only the body changing.
    /// <see cref="ShowTabs"/> seeds it with the record's own labels.</summary>
    public TabControl Tabs => _tabs;

    /// <summary>The tab labels, in order (AK-773) — the form's shape as its text.</summary>
    public IReadOnlyList<string> TabLabels
    {
        get
        {
            var labels = new List<string>();
            labels.AddRange(_tabs.Tabs.Select(t => t.Header));
            return labels.AsReadOnly();
        }
    }

    /// <summary>The problems the frame reports (trustee finding 4): the head's, and a
    /// standing note when no tab was ever named.</summary>
    public IReadOnlyList<string> Problems => _tabs.Tabs.Count == 0
        ? [.. _frame.Problems, "form.tabs: the record named no tabs — call ShowTabs with the body's label (Identity first)"]
        : _frame.Problems;

    /// <summary>The frame's root grid.</summary>
    public Grid Root => _frame.Root;
    /// <summary>The underlying frame — the gate reads <c>Root.Name</c> and walks the live
    /// body when it stamps those; nothing here changes the frame's own contract.</summary>
    public PatternFrameV2 Frame => _frame;
    /// <summary>The record's body — the wide single column, versions of the Edit control,
    /// GridLayouts of the entity set's tiles.</summary>
    public UiElement Body => _body;

    /// <summary>The body's own scroll frame (ADR-0069) — what the gate reads to settle the
    /// window, and what a body that embeds a GridLayout registers to.</summary>
    public ScrollView BodyScroll => _frame.Cell("body") as ScrollView;

    /// <summary>Swaps the body WITHOUT touching the tab strip (AK-845): one row lives inside
    /// one body, so clicking a row is a body swap and the strip's order and selection must
    /// survive it. The new body takes the column count the window last reported.
    /// </summary>
    public void ShowBody(UiElement body)
    {
        ArgumentNullException.ThrowIfNull(body);
        _body = body;
        if (_frame.Slot("body") is { } slot) slot.Content = body;
        // A swapped-in body starts at the top rather than at the previous body's scroll position.
        if (BodyScroll is { } scroll) scroll.ScrollOffset = 0;
        // The tiles answer the width the frame is AT (trustee finding 7): a body swapped in at
        // the wide window flows to its wide columns as it is installed, not at the next resize.
        if (body is Grid grid) Flow(grid, BodyColumns);
        // The controls the new body mounts are tracked too.
        TrackEdits();
    }

    /// <summary>The active tab's label just CHANGED. The form raises it whether the
    /// operator clicks the strip or a path switches the tab under it (AK-840): the record
    /// reacts to the one event (rebuilding the body through ShowBody), and the dirty latch
    /// is never reset.</summary>
    public event Action<string> TabChanged;

    /// <summary>Names the body's tab strip — one <see cref="TabItem"/> per label, in order
    /// (AK-773), first one active. Last call wins: the strip is Identity's shape, not a
    /// per-path accumulation. Non-empty, non-blank labels only — a blank tab is a bug.</summary>
    public void ShowTabs(params string[] labels)
    {
        ArgumentNullException.ThrowIfNull(labels);
        // Empty lists and blank labels are rejected before the strip is cleared, so a bad call
        // leaves the existing tabs intact.
        if (labels.Length == 0 || labels.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("A record's tabs each need a label; a blank tab reads as a rule, not a control.", nameof(labels));
        _tabs.Tabs.Clear();
        foreach (var label in labels) _tabs.Tabs.Add(new TabItem { Header = label });
        _tabs.SelectedIndex = 0;
    }

    /// <summary>Builds the form over the given body (usually the Edit control being
    /// adapted) and an optional registry with its mounts already registered (ADR-0068
    /// D3 reused as drawn).</summary>
    public static RecordFormFrame Build(UiElement body, ControlRegistry registry = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        var tabs = new TabControl { HeaderHeight = 36 };
        var frame = PatternFrameV2.Build(PatternLibrary.LoadPattern("entity-main-form"),
            registry, new RecordHost(), new RecordMounts(tabs));
        var form = new RecordFormFrame(frame, tabs, body);
        // A tab change raises TabChanged with the newly selected tab's label.
        tabs.SelectionChanged += index =>
        {
            // The range check ignores a deselection (-1) or an index past the current tabs, which
            // can occur while ShowTabs clears and refills the strip.
            if (index >= 0 && index < tabs.Tabs.Count) form.TabChanged?.Invoke(tabs.Tabs[index].Header);
        };
        if (frame.Slot("body") is { } slot) slot.Content = body;
        // The span is set before any width is reported, so the first body already reaches every
        // column.
        form.SpanBody();
        // Starting clean also pushes the initial Save state to the footer.
        form.ShowDirty(false);
        // The stock chrome's two controls, wired once: a close or command that
        // needs more than a ribbon row (a popup, a dialog) raises an event here.
        // Cancel is a close, so it carries the same not-empty confirm as Back.
        var header = frame.Component("header")?.Component;
        if (header is not null)
        {
            // Back and Cancel both go through Leave, so a dirty form asks before either request
            // event fires.
            if (header.Find<Button>("backButton") is { } back) back.Clicked += () => form.Leave(() => form.BackRequested?.Invoke());
            if (header.Find<CommandBar>("commandBar") is { } commands)
                commands.ItemInvoked += name => form.CommandInvoked?.Invoke(name);
        }
        var footer = frame.Component("footer")?.Component;
        if (footer is not null)
        {
            if (footer.Find<Button>("saveButton") is { } save) save.Clicked += () => form.SaveRequested?.Invoke();
            if (footer.Find<Button>("cancelButton") is { } cancel)
                cancel.Clicked += () => form.Leave(() => form.CancelRequested?.Invoke());
            if (footer.Find<CommandBar>("commandBar") is { } fcommands)
                fcommands.ItemInvoked += name => form.FooterCommandInvoked?.Invoke(name);
        }
        return form;
    }

    /// <summary>Back was pressed.</summary>
    public event Action BackRequested;
    /// <summary>A command-set entry other than default's (header ribbon) fired.</summary>
    public event Action<string> CommandInvoked;
    /// <summary>A footer command fired.</summary>
    public event Action<string> FooterCommandInvoked;
    /// <summary>Save was pressed.</summary>
    public event Action SaveRequested;
    /// <summary>Cancel was pressed.</summary>
    public event Action CancelRequested;

    /// <summary>The confirm's answer was to discard: the form has set its dirty latch back
    /// to false, and the host leaves the surface right after this fires (ADR-0068
    /// Discarded). A host whose controls carry state beyond the rebuild's reach re-syncs
    /// from the same closure that built the form — the event is the seam, not a second
    /// copy of the teardown.
    /// </summary>
    public event Action Discarded;

    /// <summary>Whether the operator changed something since the form was loaded or saved.
    /// A dirty form's back or cancel asks first: the confirm's discard answer fires
    /// <see cref="Discarded"/> after clearing the latch; keep-editing closes the prompt
    /// and leaves the form exactly as it was.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>The body's column count, reported by the last <see cref="ApplyWidth"/>
    /// (ADR-0069 PR-0069-21); the next mounted bodies flow to it.</summary>
    public int BodyColumns { get; private set; } = 3;

    /// <summary>A discard prompt's body (standing discard pattern, ADR-0068), shown
    /// under the title <see cref="DiscardTitle"/>.</summary>
    public string DiscardMessage =>
        "This form holds unsaved changes."
        + " Nothing has been written, so discarding leaves the " + RecordNoun + " exactly as it was.";

    /// <summary>The controls an <see cref="Edited"/> listens on (DESIGN.md §36.5, trustee
    /// finding 1): the operator's own value-entry VENUES — text, pick, number, date/time,
    /// toggle/radio/segment, multi-value, scale, color, rating: "what could the operator
    /// have changed?"</summary>
    public IReadOnlyList<UiElement> TrackedControls => _tracked;

    /// <summary>Sets the dirty latch and the header's dirty label (DESIGN.md §30.7,
    /// PR-0068-19), then re-applies whether Save is enabled.</summary>
    public void ShowDirty(bool dirty = true, string text = null)
    {
        IsDirty = dirty;
        Set("header", "dirty", dirty ? text ?? "unsaved changes" : "");
        ApplySave();
    }

    /// <summary>The standing teaching rule (DESIGN.md §30.7, PR-0068-19): when true,
    /// Save stays disabled until the form is dirty. False is the default.</summary>
    public bool SaveNeedsChange
    {
        get => _saveNeedsChange;
        set { _saveNeedsChange = value; ApplySave(); }
    }

    /// <summary>Whether Save is live (AK-911, PR-0068-27): the host allows saving this
    /// surface and, when <see cref="SaveNeedsChange"/> is set, the form is dirty.</summary>
    public bool SaveEnabled => _saveAllowed && (!SaveNeedsChange || IsDirty);
    private bool _saveAllowed = true;

    private void ApplySave()
    {
        _frame.Component("footer")?.TrySetInputFromText("canSave", SaveEnabled ? "true" : "false", out _);
    }

    /// <summary>The form was saved or freshly read FROM the record: clear the dirty
    /// latch and its label through the same handler every edit path uses.</summary>
    public void MarkSaved() => ShowDirty(dirty: false);

    /// <summary>The open-for-edit transaction's standing shape (DESIGN.md §36.5, trustee
    /// finding 1): fill the form's CONTROLS from the freshly read record, THEN clear the
    /// discard latch. <paramref name="fill"/> is the surface's own transaction (its
    /// body's pickers raise change events as they are set).</summary>
    public void LoadRecord(Action fill)
    {
        ArgumentNullException.ThrowIfNull(fill);
        // The fill runs first because setting pickers raises change events that mark the form
        // dirty; clearing afterwards leaves a fresh load clean.
        fill();
        MarkSaved();
    }

    /// <summary>The body's edit controls raise <see cref="IsDirty"/> and stamp the
    /// header's dirty label the moment the operator changes something (ADR-0068 D4).
    /// Re-walkable: a body swap mounts fresh controls, which are walked too.</summary>
    public int TrackEdits() => TrackEdits(_body);

    /// <param name="body">An element whose edit controls are tracked — the current body
    /// or one mounted outside it (a version's own sub-form). The parameterless form walks
    /// <see cref="Body"/>.</param>
    /// <returns>The number of tracked controls — the gate's non-vacuity anchor (AK-521).</returns>
    public int TrackEdits(UiElement body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Already-tracked controls are skipped so a re-walk after a body swap never adds a second
        // handler to the same control.
        foreach (var element in Walk(body)) if (!_tracked.Contains(element) && Subscribe(element, Edited)) _tracked.Add(element);
        return _tracked.Count;
    }

    // The first edit flips BOTH: the latch the discard confirm checks and the
    // visible label — one method, so they cannot drift.
    private void Edited()
    {
        // The guard makes only the first edit restamp the label, so a custom dirty text is not
        // overwritten by later keystrokes.
        if (!IsDirty) ShowDirty(dirty: true);
    }

    /// <summary>What the operator could have CHANGED is what keeps the discard prompt from
    /// lying (DESIGN.md §30.9): value-entry VENUES (text and numeric entry, a pick, a date
    /// or time, a toggled value, chosen multi-values, a scale, a color, a rating).
    /// Everything an operator cannot alter — structural navigation, display-only content —
    /// is left out, so an untouched open clears clean on its way out.</summary>
    private static bool Subscribe(UiElement element, Action edited)
    {
        switch (element)
        {
            case TextBox box: box.TextChanged += _ => edited(); return true;
            case TextArea area: area.TextChanged += _ => edited(); return true;
            case ComboBox combo: combo.SelectionChanged += _ => edited(); return true;
            case CheckBox check: check.CheckedChanged += _ => edited(); return true;
            case ToggleSwitch toggle: toggle.Toggled += _ => edited(); return true;
            case DatePicker picker: picker.SelectedDateChanged += _ => edited(); return true;
            case TimePicker picker: picker.SelectedTimeChanged += _ => edited(); return true;
            case NumericUpDown numeric: numeric.ValueChanged += _ => edited(); return true;
            case Slider slider: slider.ValueChanged += _ => edited(); return true;
            case RadioButton radio: radio.Checked += edited; return true;
            case SegmentedControl segments: segments.SelectionChanged += _ => edited(); return true;
            case TokenBox tokens: tokens.TokensChanged += edited; return true;
            case PostalCodePicker picker: picker.CodesChanged += edited; return true;
            // A scale's value is a choice an operator made (a fit mark, a rating):
            // every surface whose record a scale sits in tracks it (scale-table.md).
            case ScaleTable scale: scale.Changed += edited; return true;
            case ColorPicker picker: picker.ColorChanged += _ => edited(); return true;
            case RatingControl ratingControl: ratingControl.ValueChanged += _ => edited(); return true;
            default: return false;
        }
    }

    /// <summary>Walks the element tree, descending into children and into the content of
    /// scroll views, expanders and blade panes — a control NOBODY subscribed would be a
    /// silent "no changes would be lost" (trustee audit, P1).</summary>
    private static IEnumerable<UiElement> Walk(UiElement root)
    {
        var stack = new Stack<UiElement>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var element = stack.Pop();
            yield return element;
            // A subscribed editor's interior is its own business — walking a
            // composite editor would subscribe its internal parts. Containers
            // that hold their content outside Children (a scroll frame, a
            // disclosure, a blade shell) are descended through their Content.
            if (element is TextBox or ComboBox or TokenBox or DatePicker or TimePicker or ScaleTable or PostalCodePicker) continue;
            foreach (var child in element.Children) stack.Push(child);
            // Scroll views, expanders and blade panes hold their content outside Children, so it
            // is pushed separately or its editors would go untracked.
            UiElement extra = element switch
            {
                ScrollView scroll => scroll.Content,
                Expander disclosure => disclosure.Content,
                BladePane blade => blade.Content,
                _ => null,
            };
            if (extra is not null) stack.Push(extra);
        }
    }

    /// <summary>The record's discard confirm (standing discard pattern, ADR-0068): a
    /// dirty form asks first through the standing dialog with the buttons above; a
    /// clean form leaves at once.</summary>
    private void Leave(Action leave)
    {
        if (!IsDirty) { leave(); return; }
        var scene = _frame.Root.Scene;
        // With no scene the prompt cannot show, so a dirty form neither asks nor leaves.
        if (scene is null) return;
        MessageBox.Show(scene, DiscardTitle, DiscardMessage, choice =>
        {
            // Only the second button, Discard, proceeds; Keep editing or any dismissal leaves the
            // latch and the form untouched.
            if (choice != 1) return; // Dismissed — the operator is still editing
            // The latch clears before Discarded fires and before leaving, so handlers see a clean
            // form.
            ShowDirty(dirty: false);
            Discarded?.Invoke();
            leave();
        }, DiscardButtons.ToArray());
    }

    /// <summary>The responsive frame's own width breakpoints (ADR-0068 refinement #2):
    /// derived from the declared grid constants (DESIGN.md §30.2, PR-0068-20), so the
    /// column rule and the frame cannot drift apart (trustee audit, P1). The gate
    /// must call this with the CONTENT width the panes laid out at. Applies
    /// the breakpoint whose span equals the computed count (AK-507), then reports that
    /// count as the body's columns for the next mounts.</summary>
    public void ApplyWidth(float containerWidth)
    {
        var columns = RecordFormGrid.ColumnsFor(containerWidth);
        // A breakpoint is applied only when the pattern declares one whose value equals the
        // computed count; otherwise the frame keeps its current breakpoint but the body still
        // reflows.
        var name = _frame.Pattern.Grid.Breakpoints.FirstOrDefault(b => b.Value == columns).Key;
        if (name is not null) _frame.ApplyBreakpoint(name);
        // The breakpoint can change the root's column count, so the body's span is recomputed
        // after it is applied.
        SpanBody();
        BodyColumns = columns;
        if (_body is Grid grid) Flow(grid, columns);
    }

    /// <summary>The body spans every column its cell can reach from its own column, so a
    /// GridLayout's tiles fill the width the window actually afforded (ADR-0069's trustee
    /// finding 4).</summary>
    private void SpanBody()
    {
        // The span reaches from the body cell's column to the last root column, never below 1,
        // e.g. 4 root columns and a cell at column 1 gives span 3.
        if (_frame.Cell("body") is { } cell) cell.GridColumnSpan = Math.Max(1, _frame.Root.Columns.Count - cell.GridColumn);
    }

    /// <summary>Re-flow the CURRENT body at the column count the window last reported
    /// (trustee, P3).</summary>
    public void Reflow()
    {
        if (_body is Grid grid) Flow(grid, BodyColumns);
    }

    /// <summary>Sections keep a field label and ITS control together whatever the
    /// column count does to them (AK-547): wrapping is the container's job, not
    /// the operator's. The body's tiles flow across the columns in their registered
    /// order and keep the span they were registered with — a span of 1 is a single
    /// tile, a wider span takes a row of its own.</summary>
    private void Flow(Grid grid, int columns)
    {
        // The tiles' registered order and spans are captured once per grid, on its first flow,
        // because later flows overwrite GridRow, GridColumn and GridColumnSpan; re-reading them
        // would lose the original spans after a narrow flow clipped them.
        if (!_sections.TryGetValue(grid, out var tiles))
            _sections[grid] = tiles = grid.Children
                .OrderBy(c => c.GridRow).ThenBy(c => c.GridColumn)
                .Select(c => (c, Math.Max(1, c.GridColumnSpan))).ToList();
        grid.Columns.Clear();
        for (var i = 0; i < columns; i++) grid.Columns.Add(GridLength.Pixels(RecordFormGrid.Column));
        grid.ColumnSpacing = RecordFormGrid.Gap;
        grid.RowSpacing = RecordFormGrid.Gap;
        // A tile takes the next free cell, wrapping only when its span does not
        // fit (AK-547).
        var row = 0;
        var column = 0;
        foreach (var (tile, span) in tiles)
        {
            // A span wider than the window's columns is clipped to fit: a 3-wide tile at 2 columns
            // spans 2.
            var width = Math.Min(span, columns);
            var wide = span > 1;
            // A tile wraps to a new row when it is wide or would overrun the columns, but only if
            // the current row already holds something; a tile at column 0 never leaves an empty
            // row behind it.
            if (column > 0 && (wide || column + width > columns)) { row++; column = 0; }
            tile.GridRow = row;
            tile.GridColumn = column;
            tile.GridColumnSpan = width;
            tile.GridRowSpan = 1;
            // A hidden tile keeps a cell assignment but takes no room, so the next visible tile
            // lands on the same cell instead of leaving a gap.
            if (tile.IsVisible)
                column = wide ? columns : column + width;
        }
        // When the last tile ended its row exactly (a wide tile sets column to the full count,
        // which then reads as not zero), the row it sits in still counts; only an empty list
        // leaves column at 0 and still gets one Auto row.
        var rows = column == 0 ? Math.Max(1, row) : row + 1;
        grid.Rows.Clear();
        for (var r = 0; r < rows; r++) grid.Rows.Add(GridLength.Auto);
    }

    /// <summary>The form's standing save rule (DESIGN.md §36.24, AK-911): the footer's
    /// hint and whether saving is allowed.</summary>
    public void ShowSaveRule(string rule, bool canSave = false) => ShowFooter(rule, canSave);

    /// <summary>Fills the shape's header inputs. The state badge shows only when
    /// a state is named (ADR-0068 refinement #3).</summary>
    public void ShowHeader(string title, string subtitle, string state = null)
    {
        Set("header", "title", title);
        Set("header", "subtitle", subtitle);
        Set("header", "state", state ?? "");
        if (_frame.Component("header")?.Component?.Find<Badge>("stateBadge") is { } badge)
            badge.IsVisible = state is { Length: > 0 };
    }

    /// <summary>Places the save rule and whether it is met.</summary>
    public void ShowFooter(string hint, bool canSave)
    {
        Set("footer", "hint", hint);
        _saveAllowed = canSave;
        ApplySave();
    }

    /// <summary>A PURE SELECT hides Save and Cancel entirely (AK-911, PR-0068-27): a
    /// select surface must not teach that Save is a thing it can do. The dirty label
    /// hides with them.</summary>
    public void ReadOnly()
    {
        if (_frame.Component("footer")?.Component is { } footer)
        {
            if (footer.Find<Button>("saveButton") is { } save) save.IsVisible = false;
            if (footer.Find<Button>("cancelButton") is { } cancel) cancel.IsVisible = false;
        }
        if (_frame.Component("header")?.Component?.Find<Label>("dirtyLabel") is { } dirty)
            dirty.IsVisible = false;
    }

    /// <summary>Fills the header ribbon's command list (name passed to
    /// <see cref="CommandInvoked"/>).</summary>
    public void ShowCommands(params (string Name, string Text, bool IsEnabled)[] commands)
        => SetCommands("header", commands);

    /// <summary>Fills the footer's command group, passed through
    /// <see cref="FooterCommandInvoked"/>.</summary>
    public void ShowFooterCommands(params (string Name, string Text, bool IsEnabled)[] commands)
        => SetCommands("footer", commands);

    /// <summary>Fills the header's breadcrumb path (module › record), root first.</summary>
    public void ShowCrumbs(params string[] crumbs)
    {
        ArgumentNullException.ThrowIfNull(crumbs);
        var instance = _frame.Component("header");
        if (instance is null) return;
        // A rejected crumbs value throws instead of being ignored, unlike the text inputs set
        // through Set.
        if (!instance.TrySetInputValue("crumbs", crumbs.ToList(), out var reason))
            throw new MarkupException($"header: {reason}");
    }

    /// <summary>The header's breadcrumb widget (AK-803, DESIGN.md §30.7), filled by
    /// <see cref="ShowCrumbs"/> — null when there is no header region.</summary>
    public Breadcrumb Crumbs
        => _frame.Component("header")?.Component?.Find<Breadcrumb>("crumbs");

    private void SetCommands(string region, (string Name, string Text, bool IsEnabled)[] commands)
    {
        ArgumentNullException.ThrowIfNull(commands);
        var instance = _frame.Component(region);
        if (instance is null) return;
        var items = commands.Select(c => new CommandBarItem { Name = c.Name, Text = c.Text, IsEnabled = c.IsEnabled }).ToList();
        // A rejected command list throws with its region named; a missing region is silently
        // skipped.
        if (!instance.TrySetInputValue("commandBar", items, out var reason))
            throw new MarkupException($"{region}: {reason}");
    }

    private void Set(string region, string input, string value)
        => _frame.Component(region)?.TrySetInputFromText(input, value, out _);

    private sealed class RecordHost : IHostValues
    {
        /// <summary>
        /// Every entity command token resolves to an empty command list; any other token resolves
        /// to null.
        /// </summary>
        public object Resolve(string token) => token.StartsWith("{entity.commands.", StringComparison.Ordinal)
            ? Array.Empty<HostCommand>()
            : null;
    }

    private sealed class RecordMounts(TabControl tabs) : IMountProvider
    {
        public UiElement Mount(string mount, IReadOnlyDictionary<string, string> inputs, Action<string> raise)
            => mount == "form.tabs" ? tabs : null;
    }
}
