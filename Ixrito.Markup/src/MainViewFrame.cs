using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>The entity main view rendered through the authored
/// <c>entity-main-view</c> pattern, host-driven.</summary>
/// <remarks>
/// The frame (a list beside an identity blade) is the
/// <c>entity-main-view</c> pattern. The list fills the pattern's list slot;
/// the filter bar mounts into the filter seam and the pagination foot into
/// the frame's foot mount.
/// </remarks>
public sealed class MainViewFrame
{
    /// <summary>The row-menu command the list columns raise: edit the row.</summary>
    public const string EditCommand = "edit";

    /// <summary>The row-menu command the list columns raise: delete the row.</summary>
    public const string DeleteCommand = "delete";

    readonly PatternFrameV2 _frame;
    bool _linksHooked;
    BladeSummary? _subhead;
    const float HeaderBand = 74f;
    BladeEmptyState? _emptyState;
    TextBlock? _ruleNote;

    private MainViewFrame(PatternFrameV2 frame) => _frame = frame;

    /// <paramref name="list"/> fills the list slot;
    /// <paramref name="foot"/> mounts into the frame's single <c>view.foot</c> mount
    /// as pagination, and <paramref name="filter"/> into <c>view.filters</c>.
    public static MainViewFrame Build(UiElement list, UiElement foot, UiElement filter, ControlRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(foot);
        ArgumentNullException.ThrowIfNull(filter);
        var mounts = new MainViewMounts(filter, foot);
        // The pattern frame asks these mounts for "view.filters" and "view.foot" and gets null for
        // any other mount name, so only those two seams receive host content.
        var frame = PatternFrameV2.Build(PatternLibrary.LoadPattern("entity-main-view"), registry, new MainViewHost(), mounts);
        var tier = new MainViewFrame(frame);
        var listSlot = frame.Slot("list");
        // A pattern without a "list" slot still builds. The list element is simply not placed
        // anywhere.
        if (listSlot is not null) listSlot.Content = list;
        // Rules under the header and the filter bar.
        frame.RuleBelow("header");
        frame.RuleBelow("filter");
        // Split returns null when the pattern offers no list/blade split, and then BladeSplit
        // stays null.
        var split = frame.Split("list", "blade");
        if (split is not null)
        {
            // The product pane, not the component's placeholder widths.
            // SecondSize is the blade's width: the handle drags it between
            // the minimum and maximum.
            split.SplitterThickness = 5f;
            // These match Measures.BladeWidth, BladeMin and BladeMax (340, 260 and 560). Change
            // both places together so the constants keep describing the pane.
            split.SecondSize = 340f;
            split.SecondMinSize = 260f;
            split.SecondMaxSize = 560f;
            tier.BladeSplit = split;
        }
        // Runs before the events are wired and before any Show call. Summary and the hidden links
        // list must exist before ShowBlade or ShowIdentity read them.
        tier.ApplyMeasures();
        // The blade's command bar raises the record's own commands.
        var bladeActions = frame.Component("blade")?.Component?.Find<CommandBar>("actionBar");
        if (bladeActions is not null)
            bladeActions.ItemInvoked += name => { tier.LastAction = name; tier.ActionInvoked?.Invoke(name); };
        var primary = frame.Component("header")?.Component?.Find<Button>("primaryButton");
        if (primary is not null) primary.Clicked += () => tier.PrimaryInvoked?.Invoke();
        var headerActions = frame.Component("header")?.Component?.Find<CommandBar>("commandBar");
        if (headerActions is not null)
            headerActions.ItemInvoked += name => tier.CommandInvoked?.Invoke(name);
        return tier;
    }

    /// <summary>The split between the list and the blade, for the settings grid
    /// to drive the width. Null when the frame offers no proportional right pane
    /// and the view degrades to the list alone.</summary>
    public SplitPane? BladeSplit { get; private set; }

    /// <summary>Apply the pane proportions the components' own placeholder widths
    /// only roughly stood in for: the header's title and counts rows at fixed
    /// heights, the blade's inset, identifier and summary sizes.</summary>
    void ApplyMeasures()
    {
        // The organizing band: title and counts rows at fixed heights.
        if (_frame.Component("header")?.Component?.Root is Grid { Rows.Count: 2 } header)
        {
            // The pattern is indexed by row position, so this only applies when the header grid
            // has exactly two rows: title first, counts second.
            header.Rows[0] = GridLength.Pixels(Measures.HeaderTitleRow);
            header.Rows[1] = GridLength.Pixels(Measures.HeaderCountsRow);
        }
        if (_frame.Component("blade")?.Component is { } blade)
        {
            if (blade.Root is Grid inner) inner.Padding = Measures.BladeInset;
            // Resting means the owning resource's overview, not its labeled-property
            // salad; the links list stays hidden until links are shown.
            if (blade.Find<ListView>("linksList") is { } links) links.IsVisible = false;
            if (blade.Find<Label>("identLabel") is { } ident)
            {
                ident.FontSize = Measures.IdentifierSize;
                ident.Mono = true;
                ident.AutoSize = false;
            }
            if (blade.Find<Label>("metaLabel") is { } meta)
            {
                meta.FontSize = Measures.MetaSize;
                meta.AutoSize = false;
                // The meta label stays in the tree but is hidden. Summary takes its grid cell and
                // shows the same meta text, spanning every column (at least one) so the line is
                // not clipped to the first column.
                meta.IsVisible = false;
                if (blade.Root is Grid bladeGrid)
                {
                    Summary = new BladeSummary(bladeGrid) { GridRow = meta.GridRow, GridColumn = 0, GridColumnSpan = Math.Max(1, bladeGrid.Columns.Count), FontSize = Measures.MetaSize };
                    bladeGrid.Children.Add(Summary);
                }
            }
        }
    }

    /// <summary>The blade's one-line descriptive summary, in place of the
    /// component's meta label. Null when the frame carries no blade or no
    /// meta band. The host drives it with the record's terse line, the way
    /// Order's reads <c>ORD-10431 – vermont</c>, never a labeled-property
    /// salad.</summary>
    public BladeSummary? Summary { get; private set; }

    /// <summary>The mounted pattern frame, for structural reads. Not a write path:
    /// entity commands go through the main view's own inputs.</summary>
    public Grid Root => _frame.Root;
    public PatternFrameV2 Frame => _frame;
    public string Pattern => _frame.Pattern.Id;
    public IReadOnlyList<string> Problems => _frame.Problems;

    /// <summary>The most recent command raised by a blade-action control. Blocks
    /// and buttons inside a mounted list raise their own feature-local events
    /// (controls.md behaviour 9); the main view's command inputs expose the
    /// blade's own actions through the frame's action router.</summary>
    public string? LastAction { get; private set; }

    /// <summary>Raised with a blade action's name: "save", "delete", "back".</summary>
    public event Action<string>? ActionInvoked;

    /// <summary>Raised when the primary header action is invoked.</summary>
    public event Action? PrimaryInvoked;

    /// <summary>The settings shape, where there is no record: the <c>blade</c> region
    /// has no claim to make (controls.md R41), so the blade pane collapses to the
    /// list's full width.</summary>
    public void NoBlade() => _frame.CollapseUnfilled();

    /// <summary>Header band: title-or-count, and the primary page action.</summary>
    public void ShowHeader(string title, string counts, string primaryAction)
    {
        ShowHeader(title, counts);
        // Setting the label can make the button visible again, so KeepPrimaryHidden runs after it
        // to keep an earlier HidePrimary, or an absent Primary, in force.
        Set("header", "primaryAction", primaryAction);
        KeepPrimaryHidden();
    }

    /// <summary>Title and count without a page action: the read surface is the list.</summary>
    public void ShowHeader(string title, string counts)
    {
        Set("header", "title", title);
        Set("header", "counts", counts);
    }

    /// <summary>A subhead between the title band and the filter seam (Files'
    /// single line above its filter row). An empty subhead takes no band, so
    /// the other tiers keep their prototype header heights.</summary>
    public void ShowSubhead(string text)
    {
        // The subhead needs the title row at index 0 and another row after it. A header with fewer
        // than two rows is left as it is.
        if (_frame.Component("header")?.Component?.Root is not Grid { Rows.Count: >= 2 } header) return;
        bool show = text is { Length: > 0 };
        if (show && _subhead is null)
        {
            // The new 16px band goes at index 1, directly under the title. Every child at row 1 or
            // below moves down one row. A child that starts above row 1 and spans across it grows
            // by one row, so it still covers the same content. For example, a child at row 0 with
            // span 2 becomes span 3.
            header.Rows.Insert(1, GridLength.Pixels(16));
            foreach (var child in header.Children)
            {
                if (child.GridRow >= 1) child.GridRow++;
                else if (child.GridRow + Math.Max(1, child.GridRowSpan) > 1) child.GridRowSpan++;
            }
            // The subhead is only added on the first non-empty text. Later calls reuse it and only
            // change its text.
            _subhead = new BladeSummary(header) { GridRow = 1, GridColumn = 0, FontSize = 12.5f, IsHitTestVisible = false };
            header.Children.Add(_subhead);
        }
        else if (!show && _subhead is { } old)
        {
            int r = old.GridRow;
            header.Children.Remove(old);
            // This undoes the insertion. Rows below the removed band move up one, and children
            // spanning across it shrink by one, so the header returns to the row layout it had
            // before the subhead.
            header.Rows.RemoveAt(r);
            foreach (var child in header.Children)
            {
                if (child.GridRow > r) child.GridRow--;
                else if (child.GridRow + Math.Max(1, child.GridRowSpan) > r + 1) child.GridRowSpan--;
            }
            _subhead = null;
        }
        if (_subhead is { } s) s.Text = text;
        // Refit the header band to the subhead's lines.
        FitRows();
    }

    /// <summary>The subhead band, null when the view has none.</summary>
    public BladeSummary? Subhead => _subhead;

    readonly System.Collections.Generic.List<HostCommand> _actions = new();
    readonly System.Collections.Generic.Dictionary<string, string> _actionTips = new(System.StringComparer.Ordinal);
    readonly System.Collections.Generic.List<string> _linkIds = new();
    readonly System.Collections.Generic.Dictionary<string, IconGlyph> _actionGlyphs = new(System.StringComparer.Ordinal);

    /// <summary>Fit the organizing band and the blade's action row to their content.</summary>
    /// <remarks>
    /// The header's rows are fixed heights the prototype's header measures (22 title,
    /// 18 counts, 74 the band's floor), which holds until a subhead wraps; the blade's
    /// action row is one line until a wrapping command bar needs more. The header
    /// band takes the larger of its floor and its rows' total, and a wrapping
    /// command row takes <see cref="CommandBar.WrappedRowHeight"/> for its lines.
    /// Returns whether any row changed.
    /// </remarks>
    public bool FitRows()
    {
        bool changed = false;
        if (_frame.Component("header")?.Component?.Root is Grid header
            && _frame.Cell("header") is { } cell
            && cell.GridRow >= 0 && cell.GridRow < _frame.Root.Rows.Count)
        {
            if (_subhead is { } sub && sub.GridRow < header.Rows.Count)
                changed |= SetRow(header, sub.GridRow, 16f * System.Math.Max(1, sub.Lines.Count));
            // The band height is the padding on both sides, the spacing between rows, and the sum
            // of the fixed-pixel rows. Star and Auto rows add nothing. For example, with padding
            // 8, spacing 4 and rows 22+16+18: 16+8+56 = 80. That is larger than the 74 floor, so
            // the band becomes 80.
            float chrome = 2f * header.Padding + (header.Rows.Count - 1) * header.RowSpacing
                + header.Rows.Sum(r => r.Type == GridUnitType.Pixel ? r.Value : 0f);
            changed |= SetRow(_frame.Root, cell.GridRow, Math.Max(HeaderBand, chrome));
        }
        // Only a wrapping command bar resizes its row. A bar that does not wrap keeps the height
        // the pattern gave it.
        if (BladeActions is { Wrap: true } actions
            && _frame.Component("blade")?.Component?.Root is Grid bladeRoot
            && actions.GridRow >= 0 && actions.GridRow < bladeRoot.Rows.Count)
            changed |= SetRow(bladeRoot, actions.GridRow, CommandBar.WrappedRowHeight(actions.Lines));
        return changed;
    }

    static bool SetRow(Grid grid, int row, float height)
    {
        var target = GridLength.Pixels(height);
        // Skipping an unchanged row lets FitRows report false when nothing moved. Callers can use
        // that to stop re-laying out.
        if (grid.Rows[row] == target) return false;
        grid.Rows[row] = target;
        return true;
    }

    /// <summary>
    /// The role-filtered header actions (<c>EntityActions.ForHeader</c>), the
    /// demo tier's path: the Primary is the page action, the Secondaries read
    /// as the header's ⋯ menu. Actions that are not Primaries do not become
    /// the page action: they become the plain header commands.
    /// </summary>
    public void ShowHeaderActions(
        IReadOnlyList<MainViewHeaderAction> actions,
        bool canCreate)
        => ShowAll(actions, primary: canCreate ? actions.FirstOrDefault(a => a.Variant == "Primary") : null);

    /// <summary>
    /// <see cref="ShowHeaderActions(System.Collections.Generic.IReadOnlyList{MainViewHeaderAction},bool)"/>
    /// with the creation entry named: the Primary is withheld without
    /// <paramref name="canCreate"/> only when its label is
    /// <paramref name="newLabel"/>; any other Primary stays the page action.
    /// </summary>
    public void ShowHeaderActions(
        IReadOnlyList<MainViewHeaderAction> actions,
        bool canCreate,
        string newLabel)
    {
        ArgumentNullException.ThrowIfNull(actions);
        var primary = actions.FirstOrDefault(a => a.Variant == "Primary");
        // The labels are compared after trimming, ordinally and case-sensitively. A null or empty
        // newLabel never matches, so in that case the Primary is kept even without canCreate.
        bool named = primary is not null && newLabel?.Length > 0
            && string.Equals(primary.Label.Trim(), newLabel.Trim(), StringComparison.Ordinal);
        ShowAll(actions, primary: canCreate || !named ? primary : null);
    }

    void ShowAll(IReadOnlyList<MainViewHeaderAction> actions, MainViewHeaderAction? primary)
    {
        ArgumentNullException.ThrowIfNull(actions);
        // Remembered so that a later ShowHeader with a primary label does not bring back a button
        // this call hid.
        _primaryHidden = primary is null;
        if (PrimaryButton is { } page)
        {
            if (primary is not null)
            {
                Set("header", "primaryAction", primary.Label);
                page.Glyph = GlyphOf(primary.Glyph);
                page.IsVisible = true;
            }
            else
            {
                // The label is cleared as well as the button hidden, so the pattern's own
                // primaryAction binding has no stale text.
                Set("header", "primaryAction", "");
                page.Glyph = IconGlyph.None;
                page.IsVisible = false;
            }
        }
        _ = _frame.Component("header")?.TrySetInputValue(
            "commandBar",
            actions.Where(a => a.Variant != "Primary")
                .Select(a => new CommandBarItem
                {
                    Name = MainView.Slug(a.Label), Text = a.Label, Glyph = GlyphOf(a.Glyph), IsEnabled = true,
                })
                .ToList(),
            out _);
    }

    /// <summary>HeaderAction.Glyph names a registry entry; null (or an unknown
    /// name) is no glyph rather than a throw.</summary>
    static IconGlyph GlyphOf(string? name)
        => name is { Length: > 0 } g && IconGlyphNames.TryParse(g, out var glyph) ? glyph : IconGlyph.None;

    bool _primaryHidden;

    void KeepPrimaryHidden()
    {
        if (_primaryHidden && PrimaryButton is { } p) p.IsVisible = false;
    }

    /// <summary>The blade region: the open record's title, badge and type line.</summary>
    public void ShowBlade(string title, string badge, string meta)
    {
        Set("blade", "title", title);
        Set("blade", "badge", badge ?? "");
        Set("blade", "meta", meta);
        // Summary shows the same meta text as the hidden meta label. A null meta is shown as empty
        // text.
        if (Summary is { } s) s.Text = meta ?? "";
        // The pattern carries its badge as a Badge component, not a labeled input.
        if (_frame.Component("blade")?.Component?.Find<Badge>("badge") is { } br)
            br.IsVisible = badge is { Length: > 0 };
        // Opening a record hides the empty state if one was shown.
        ShowIdentity(true);
    }

    /// <summary>
    /// No record open: LIST.md's blade empty state (family title, entity count,
    /// one short task line) on the blade's own ground, instead of the
    /// pattern's generic "Resting." and bare identifier.
    /// </summary>
    public void ShowEmpty(string title, string count, string body)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(body);
        // Without a blade grid there is no empty state to fill, and the call has no effect. Even
        // the identity parts are left as they are.
        if (EmptyState is not { } e) return;
        e.Title.Text = title;
        e.Count.Text = count ?? "";
        e.Body.Text = body;
        ShowIdentity(false);
    }

    /// <summary>True while the blade shows its empty state instead of a
    /// resting record.</summary>
    public bool IsEmptyShown => _emptyState is { IsVisible: true };

    /// <summary>The blade's empty state, created on first use and laid over
    /// the blade region's own cell.</summary>
    public BladeEmptyState? EmptyState => _emptyState ??= CreateEmptyState();

    BladeEmptyState? CreateEmptyState()
    {
        // This returns null, and EmptyState stays unset, when the blade's root is not a Grid.
        // EmptyState retries the creation on every later read.
        if (Frame.Component("blade")?.Component is not { Root: Grid root } blade) return null;
        var state = new BladeEmptyState(
            () => Frame.Cell("blade")?.Bounds)
        {
            IsVisible = false, IsHitTestVisible = false,
            GridRow = 0, GridColumn = 0, GridColumnSpan = Math.Max(1, root.Columns.Count),
        };
        root.Children.Add(state);
        return state;
    }

    /// <summary>Show the blade's record parts when a record is open and hide
    /// them for the empty state, which shows in their place.</summary>
    void ShowIdentity(bool record)
    {
        if (Frame.Component("blade")?.Component is { } blade)
        {
            if (blade.Find<Label>("identLabel") is { } ident) ident.IsVisible = record;
            if (Summary is { } summary) summary.IsVisible = record;
            if (!record && blade.Find<Badge>("badge") is { } badge) badge.IsVisible = false;
            if (blade.Find<InfoBar>("noticeBar") is { } notice) notice.IsVisible = record;
            if (blade.Find<CommandBar>("actionBar") is { } actions) actions.IsVisible = record;
            if (_ruleNote is { } rule) rule.IsVisible = record;
            {
            // The sections stack and the flat sectionsGrid are mutually exclusive. The stack shows
            // only when it has children, and the grid only when it does not.
            bool sections = _sectionsStack?.Children is { Count: > 0 };
            if (_sectionsStack is { } stack) stack.IsVisible = record && sections;
            if (blade.Find<KeyValueGrid>("sectionsGrid") is { } grid) grid.IsVisible = record && !sections;
            }
            if (blade.Find<ListView>("linksList") is { } links)
                links.IsVisible = record && links.Items.Count > 0;
            if (blade.Find<Label>("bodyTitle") is { } bodyTitle) bodyTitle.IsVisible = record && _bodyShown;
            if (blade.Find<TextBlock>("bodyText") is { } body) body.IsVisible = record && _bodyShown;
        }
        // An open record's read supersedes the empty state, which would
        // otherwise paint over its rows.
        if (record && _emptyState is { } e) e.IsVisible = false;
        // Reading EmptyState here creates it on first use, so ShowIdentity(false) always has an
        // overlay to show when the blade grid allows one.
        if (!record && EmptyState is { } empty) empty.IsVisible = true;
    }

    /// <summary>Blade footer actions: (name, label, enabled) triples, routed as entity commands.</summary>
    public void ShowActions(params (string name, string label, bool enabled)[] actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        // Each triple becomes a four-part action with a null rule, so the buttons carry no tooltip
        // and produce no rule note.
        ShowActions(actions.Select(a => (a.name, a.label, a.enabled, (string?)null)).ToArray());
    }

    /// <summary>
    /// Blade footer row 1: an ordered (name, label, enabled, rule) list of the
    /// row's actions, each optionally carrying the rule that stops it, plus the
    /// row's ⋯ menu. Rows are the closed CommandBar items (Name, Text, Glyph,
    /// IsEnabled, Tooltip), names the edit/delete/save/discard shape.
    /// </summary>
    public void ShowActions(IReadOnlyList<(string name, string label, bool enabled, string? rule)> actions)
        => ShowActions(actions, Array.Empty<(string name, string label, bool enabled, string? rule)>());

    /// <summary>The row's ⋯ menu, in menu order.</summary>
    public void ShowActions(
        IReadOnlyList<(string name, string label, bool enabled, string? rule)> actions,
        IReadOnlyList<(string name, string label, bool enabled)> overflow)
    {
        ArgumentNullException.ThrowIfNull(overflow);
        ShowActions(
            actions,
            overflow.Select(o => (o.name, o.label, o.enabled, (string?)null)).ToArray());
    }

    /// <summary>
    /// The rule-carrying form: the intent set's <c>*.offers</c> list, in
    /// vocabulary order (edit, delete). A disabled command's rule is its
    /// tooltip, and the first disabled command's rule is the blade's
    /// <see cref="BladeRuleNote"/> line. An empty list is the view's resting state.
    /// </summary>
    public void ShowActions(
        IReadOnlyList<(string name, string label, bool enabled, string? rule)> actions,
        IReadOnlyList<(string name, string label, bool enabled, string? rule)> overflow)
    {
        ArgumentNullException.ThrowIfNull(actions);
        ArgumentNullException.ThrowIfNull(overflow);
        ShowActions(
            actions.Select(a => new BladeAction(a.name, a.label, a.enabled, a.rule, IconGlyph.None)).ToArray(),
            overflow.Select(o => new BladeAction(o.name, o.label, o.enabled, o.rule, IconGlyph.None)).ToArray());
    }

    /// <summary>
    /// The glyph-carrying form: an action's <c>BladeAction.Glyph</c> rides the
    /// CommandBar item of the same name. The tuple forms read here with
    /// <see cref="IconGlyph.None"/>.
    /// </summary>
    public void ShowActions(IReadOnlyList<BladeAction> actions, IReadOnlyList<BladeAction>? overflow = null)
    {
        ArgumentNullException.ThrowIfNull(actions);
        overflow ??= Array.Empty<BladeAction>();
        var items = new System.Collections.Generic.List<MenuItem>();
        // The overflow menu is built and set first. Its items raise ActionInvoked directly, like
        // the action bar, but they are not added to _actions.
        foreach (var (name, label, enabled, rule, _) in overflow)
        {
            var item = new MenuItem { Text = label, IsEnabled = enabled, Tooltip = rule };
            item.Clicked += () => { LastAction = name; ActionInvoked?.Invoke(name); };
            items.Add(item);
        }
        _ = _frame.Component("blade")?.TrySetInputValue("overflowActions", items, out _);
        // All three stores are cleared together, so a tooltip or glyph from an earlier call cannot
        // stick to a new action of the same name.
        _actions.Clear();
        _actionTips.Clear();
        _actionGlyphs.Clear();
        foreach (var (name, label, enabled, rule, glyph) in actions)
        {
            _actions.Add(new HostCommand(name, label, null, enabled));
            // If a name appears twice, both commands are listed, but the later entry's rule and
            // glyph apply to both.
            if (!string.IsNullOrEmpty(rule)) _actionTips[name] = rule!;
            _actionGlyphs[name] = glyph;
        }
        if (_frame.Component("blade") is { } comp)
        {
            _ = comp.TrySetInputValue("actions", _actions
                .Select(a => new CommandBarItem
                {
                    Name = a.Name,
                    Text = a.Label,
                    Glyph = _actionGlyphs.GetValueOrDefault(a.Name),
                    IsEnabled = a.Enabled,
                    Tooltip = _actionTips.GetValueOrDefault(a.Name, ""),
                })
                .ToList(), out _);
        }
        // Only the first disabled action that has a rule drives the note. With no such action the
        // rule is null, so an existing note is removed.
        ShowRuleNote(actions.FirstOrDefault(a => !a.Enabled && !string.IsNullOrEmpty(a.Rule))?.Rule);
    }

    /// <summary>
    /// Repaint the blade's rule line: the given rule right under the action
    /// row, absent when the rule is empty. It paints in <c>TextDisabled</c> on
    /// the blade ground, the inspector's <c>().</c> instruction colour.
    /// </summary>
    public void ShowRuleNote(string? rule)
    {
        if (_frame.Component("blade")?.Component?.Root is not Grid grid
            || Frame.Component("blade")?.Component?.Find<CommandBar>("actionBar") is not { } actions)
            return;
        bool show = rule is { Length: > 0 };
        if (show && _ruleNote is null)
        {
            // Right under the action row, inside the actions' own cell.
            int row = actions.GridRow + 1;
            grid.Rows.Insert(row, GridLength.Auto);
            foreach (var child in grid.Children)
                if (child.GridRow >= row) child.GridRow++;
            _ruleNote = new RuleNoteText
            {
                FontSize = 11, IsVisible = !IsEmptyShown,
                GridRow = row, GridColumn = 0, GridColumnSpan = Math.Max(1, grid.Columns.Count),
            };
            grid.Children.Add(_ruleNote);
        }
        else if (!show && _ruleNote is { } old)
        {
            int row = old.GridRow;
            grid.Children.Remove(old);
            // Removing the row moves the children below it back up, which restores the grid as it
            // was before the note.
            grid.Rows.RemoveAt(row);
            foreach (var child in grid.Children)
                if (child.GridRow > row) child.GridRow--;
            _ruleNote = null;
        }
        if (_ruleNote is { } note) note.Text = rule;
        // With no record open the note is hidden under the empty state, which carries the rule.
        if (EmptyState is { } empty) empty.Rule.Text = rule ?? "";
    }

    /// <summary>The blade's rule note, null while none is showing.</summary>
    public TextBlock? BladeRuleNote => _ruleNote;

    /// <summary>Header command row: (name, label, enabled) triples, overflow items.</summary>
    public void ShowCommands(params (string name, string label, bool enabled)[] commands)
    {
        ArgumentNullException.ThrowIfNull(commands);
        _ = _frame.Component("header")?.TrySetInputValue(
            "commandBar",
            commands
                .Select(c => new CommandBarItem { Name = c.name, Text = c.label, IsEnabled = c.enabled, })
                .ToList(),
            out _);
    }

    /// <summary>
    /// Hide the header's primary page action (<c>button.primaryButton</c>), for a
    /// host that renders it in a region the pattern does not own: a console's
    /// header children run beside the filter field (control-panel.md), so a width
    /// action like Files' Upload occupies its own shelf and would otherwise ride
    /// in this button's slot.
    /// </summary>
    public void HidePrimary()
    {
        _primaryHidden = true;
        // This call and ShowAll both set _primaryHidden, so later ShowHeader calls keep the button
        // hidden. Only ShowAll with a Primary sets the flag back to false.
        if (_frame.Component("header")?.Component?.Find<Button>("primaryButton") is { } p)
            p.IsVisible = false;
    }

    /// <summary>The blade body: a heading line and a wrapping paragraph beneath
    /// the record rows, empty collapsed. The reference's NOTES/TAGS content
    /// (<c>## Notes</c>/<c>## Tags</c>, <c>surfaces.md</c>) lives here: an
    /// unset Notes is no section at all.</summary>
    public void ShowBody(string? title, string? body)
    {
        Set("blade", "bodyTitle", title ?? "");
        Set("blade", "body", body ?? "");
        // The body shows only when its text is non-empty. A title without a body text is not
        // shown. The flag is kept so that ShowIdentity can restore the body after the empty state.
        _bodyShown = body is { Length: > 0 };
        bool show = _bodyShown && !IsEmptyShown;
        if (_frame.Component("blade")?.Component is { } blade)
        {
            if (blade.Find<Label>("bodyTitle") is { } bodyTitle) bodyTitle.IsVisible = show;
            if (blade.Find<TextBlock>("bodyText") is { } bodyText) bodyText.IsVisible = show;
        }
    }

    /// <summary>Raised with the name of a clicked header command, for the host
    /// to dispatch.</summary>
    public event Action<string>? CommandInvoked;

    /// <summary>Identity rows as two-level, collapsible sections (blade.md):
    /// <paramref name="sections"/> in view order, each with its own expanded
    /// state. The flat form is <see cref="ShowSections(System.ValueTuple{string,string}[])"/>.</summary>
    /// <remarks>
    /// The sections take the place of the component's <c>sectionsGrid</c>
    /// element; without that element nothing is shown.
    /// </remarks>
    public void ShowSections(IReadOnlyList<BladeSection> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        if (Frame.Component("blade")?.Component is not { } blade) return;
        var grid = blade.Find<KeyValueGrid>("sectionsGrid");
        if (grid is null) return;
        // A stack is created only when there are sections to show. An empty list reuses an
        // existing stack, or skips the stack entirely.
        var stack = SectionsStack(blade.Root, grid, sections.Count > 0);
        if (stack is null) return;
        stack.Children.Clear();
        foreach (var section in sections)
            stack.Children.Add(new Expander
            {
                Header = section.Label, HeaderStyle = ExpanderHeaderStyle.Strong, Glyph = section.Glyph,
                Frame = false, IsExpanded = section.Open, Content = SectionBody(section),
            });
        bool any = sections.Count > 0;
        // While the empty state is up, both the stack and the grid stay hidden. ShowIdentity(true)
        // picks between them later.
        stack.IsVisible = any && !IsEmptyShown;
        if (grid is not null)
        {
            grid.IsVisible = !any && !IsEmptyShown;
            // The flat grid's rows are emptied, so BladeSections cannot report rows from both
            // places.
            if (any) grid.Rows = Array.Empty<KeyValueGrid.Row>();
        }
    }

    TextBlock? _incomplete;
    StackPanel? _sectionsStack;

    /// <summary>A section's body by its kind: column rows, a note, stanzas, a
    /// component's own content, or a read-only pair grid otherwise.</summary>
    static UiElement SectionBody(BladeSection section) => section.Kind switch
    {
        BladeSectionKind.Rows => RowsBody(section),
        BladeSectionKind.Note => new TextBlock { Text = section.Note ?? "", FontSize = 12 },
        BladeSectionKind.Stanzas => StanzaBody(section),
        BladeSectionKind.Component => section.Content ?? new TextBlock { Text = section.Note ?? "", FontSize = 11.5f },
        _ => new KeyValueGrid
        {
            IsReadOnly = true,
            Rows = section.Pairs.Select(p => new KeyValueGrid.Row
            {
                Key = p.Label, Value = p.Value, Locked = true, Hint = p.Derived ? "derived" : null,
            }).ToList(),
        },
    };

    /// <summary>A Stanzas section's own body (docs/ui/settings-pane.md):
    /// its lines straight, the empty placeholder otherwise.</summary>
    static UiElement StanzaBody(BladeSection section)
    {
        if (section.Lines.Count == 0)
            return new TextBlock { Text = section.EmptyNote ?? "", FontSize = 11.5f };
        // Each line becomes its own TextBlock, in order, with 2px between lines.
        var with = new StackPanel { AutoSize = true, StretchCross = true, Spacing = 2f };
        foreach (var line in section.Lines)
            with.Children.Add(new TextBlock { Text = line, FontSize = 12f });
        return with;
    }

    /// <summary>The in-summary body of a <see cref="BladeSectionKind.Rows"/> section:
    /// a plainly lined column table (the layout-panel/standalone/backup shape
    /// docs/ui/settings-pane.md accepts) or the ruled rows' own empty note.</summary>
    static UiElement RowsBody(BladeSection section)
    {
        if (section.Rows.Count == 0)
            return new TextBlock { Text = section.EmptyNote ?? "", FontSize = 11.5f };
        var with = new Grid { AutoSize = true, ColumnSpacing = 8f, RowSpacing = 4f };
        // There is one equal-width star column per declared column header.
        foreach (var _ in section.Columns) with.Columns.Add(GridLength.Star(1));
        with.Rows.Add(GridLength.Auto);
        for (int c = 0; c < section.Columns.Count; c++)
            with.Add(new TextBlock { Text = section.Columns[c], FontSize = 11f, Bold = true }, 0, c);
        for (int r = 0; r < section.Rows.Count; r++)
        {
            with.Rows.Add(GridLength.Auto);
            for (int c = 0; c < section.Columns.Count; c++)
                with.Add(new TextBlock { Text = c < section.Rows[r].Count ? section.Rows[r][c] : "", FontSize = 11.5f }, r + 1, c);
        }
        return with;
    }

    StackPanel? SectionsStack(UiElement pane, KeyValueGrid grid, bool create)
    {
        // The stack is created once, in the same cell and column span as sectionsGrid, and reused
        // afterwards. If create is false and no stack exists, this returns null.
        if (_sectionsStack is not null || !create) return _sectionsStack;
        if (pane is not Grid bladeGrid) return null;
        _sectionsStack = new StackPanel
        {
            AutoSize = true, StretchCross = true, Spacing = 4f,
            GridRow = grid.GridRow, GridColumn = grid.GridColumn, GridColumnSpan = grid.GridColumnSpan,
        };
        bladeGrid.Children.Add(_sectionsStack);
        return _sectionsStack;
    }

    /// <summary>The blade's incomplete-state advice line (spec 268).</summary>
    public TextBlock? BladeIncomplete => _incomplete is { } i
        && _sectionsStack is { IsVisible: true } ? i : null;

    /// <summary>The visible sections, titles and bodies in declared order.</summary>
    public IReadOnlyList<Expander> BladeExpanders => _sectionsStack is { IsVisible: true } stack
        ? stack.Children.OfType<Expander>().ToList()
        : Array.Empty<Expander>();

    /// <summary>The blade's identity rows: the section grids' rows while the
    /// sections show, the component's own grid's rows otherwise.</summary>
    public IReadOnlyList<KeyValueGrid.Row> BladeSections => _sectionsStack is { IsVisible: true } stack
        ? stack.Children.OfType<Expander>().Select(e => e.Content).OfType<KeyValueGrid>().SelectMany(g => g.Rows).ToList()
        : _frame.Component("blade")?.Component?.Find<KeyValueGrid>("sectionsGrid")?.Rows ?? Array.Empty<KeyValueGrid.Row>();

    /// <summary>The blade's notice bar.</summary>
    public InfoBar? BladeNotice => _frame.Component("blade")?.Component?.Find<InfoBar>("noticeBar");

    /// <summary>The header's primary page action button.</summary>
    public Button? PrimaryButton => _frame.Component("header")?.Component?.Find<Button>("primaryButton");

    /// <summary>The blade's action command bar.</summary>
    public CommandBar? BladeActions => _frame.Component("blade")?.Component?.Find<CommandBar>("actionBar");

    /// <summary>The header's command bar.</summary>
    public CommandBar? HeaderCommands => _frame.Component("header")?.Component?.Find<CommandBar>("commandBar");

    /// <summary>The advice line above the sections (spec 268): the settings
    /// blade's contract text ("Settings saved to this device.") or a resource
    /// blade's own guide ("ORD-10431 is delivered. It can't be moved,
    /// changed, or deleted."), carried where the identity grid is. Empty
    /// clears it, and it shows only while sections are present. The blade's
    /// <see cref="Summary"/> stays its descriptive line.</summary>
    public void ShowIncomplete(string? line)
    {
        if (_incomplete is { } old)
        {
            (_sectionsStack as UiElement)?.Children.Remove(old);
            _incomplete = null;
        }
        // The line needs a non-empty text and a stack that already has sections. Call this after
        // ShowSections, otherwise the line is dropped.
        if (line is not { Length: > 0 } || _sectionsStack is not { Children.Count: > 0 } stack) return;
        // Muted, per the reference's blade guide lines, and hit-test dead:
        // this text is inspection, not a result target (ui/results.md).
        _incomplete = new MutedText { Text = line, FontSize = 12f, IsHitTestVisible = false };
        stack.Children.Insert(0, _incomplete);
    }
    /// <summary>A non-interactive line painted in the theme's muted colour.</summary>
    sealed class MutedText : TextBlock
    {
        protected override void OnDraw(SKCanvas canvas)
        {
            // The colour is read at every draw, so a theme switch repaints the line without
            // rebuilding it.
            Color = Theme.Current.Color.TextMuted;
            base.OnDraw(canvas);
        }
    }

    /// <summary>Identity rows beneath the blade summary, as the component's own
    /// flat grid. Pass (label, value) pairs.</summary>
    /// <remarks>
    /// Any sections shown before are cleared and hidden; the grid shows unless
    /// the empty state is up.
    /// </remarks>
    public void ShowSections(params (string label, string value)[] sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        var rows = sections.Select(s => new KeyValueGrid.Row { Key = s.label, Value = s.value, Locked = true }).ToList();
        _ = Frame.Component("blade")?.TrySetInputValue("sections", rows, out _);
        // Switching to the flat form empties and hides any sections stack, which leaves the grid
        // as the only identity rows.
        if (_sectionsStack is { } stack) { stack.Children.Clear(); stack.IsVisible = false; }
        if (Frame.Component("blade")?.Component?.Find<KeyValueGrid>("sectionsGrid") is { } grid)
            grid.IsVisible = !IsEmptyShown;
    }

    /// <summary>Blade record notice: title, rule text, and the patternlet's
    /// own InfoBar severity default.</summary>
    public void ShowNotice(string title = null, string message = null, InfoBarSeverity? level = null)
    {
        // Empty message: no notice, so the bar (and its row) drop away.
        bool show = message is { Length: > 0 };
        Set("blade", "notice", message ?? "");
        Set("blade", "noticeTitle", title ?? "");
        // Without a level, the pattern keeps whatever severity it already has.
        if (level is { } l) Set("blade", "noticeLevel", l.ToString());
        // The bar closes for an empty message, so the bar and its row drop away.
        if (Frame.Component("blade")?.Component?.Find<InfoBar>("noticeBar") is { } bar) bar.IsOpen = show;
    }

    /// <summary>Blade related links (label, id), invoking raises <see cref="LinkInvoked"/>.</summary>
    public void ShowLinks(params (string label, string id)[] links)
    {
        ArgumentNullException.ThrowIfNull(links);
        _linkIds.Clear();
        // The ids are stored before the blade is checked, so the index-to-id map always matches
        // the latest call.
        _linkIds.AddRange(links.Select(l => l.id));
        if (Frame.Component("blade") is not { } blade) return;
        // Store the bare labels.
        _ = blade.TrySetInputValue("links", links.Select(l => (object)l.label).ToList(), out _);
        if (!_linksHooked && blade.Component?.Find<ListView>("linksList") is { } lv)
        {
            // The invoke handler is attached once. Later calls only change the labels and
            // _linkIds, which the handler reads at invoke time.
            _linksHooked = true;
            lv.ActivateOnClick = true;
            // The list sizes to its items rather than the pane.
            lv.AutoSize = true;
            // The invoked row's index maps to the link's id.
            lv.ItemInvoked += index =>
            {
                // The index is checked against the current ids, because the list can be refilled
                // between the click and this read.
                if (index >= 0 && index < _linkIds.Count) LinkInvoked?.Invoke(_linkIds[index]);
            };
        }
        if (blade.Component?.Find<ListView>("linksList") is { } linksList) linksList.IsVisible = links.Length > 0 && !IsEmptyShown;
    }

    /// <summary>Raised with a clicked blade link's related id.</summary>
    public event Action<string>? LinkInvoked;

    void Set(string region, string input, string value)
    {
        var component = _frame.Component(region);
        // An input the component does not have, or text it cannot parse, is ignored. A missing
        // region is a no-op.
        _ = component?.TrySetInputFromText(input, value, out _);
    }

    /// <summary>
    /// This starts true, so a blade restored before any ShowBody call can still show the pattern's
    /// own body text.
    /// </summary>
    bool _bodyShown = true;

    /// <summary>The tier host's values: entity command tokens resolve to an
    /// empty command list, everything else to nothing.</summary>
    sealed class MainViewHost : IHostValues
    {
        public object? Resolve(string token) =>
            token.StartsWith("{entity.commands.", StringComparison.Ordinal) ? Array.Empty<HostCommand>() : null;
    }

    /// <summary>The view's mounts: the filter bar in <c>view.filters</c> and
    /// the pagination foot in <c>view.foot</c>.</summary>
    sealed class MainViewMounts : IMountProvider
    {
        private readonly UiElement _filter, _foot;
        public MainViewMounts(UiElement filter, UiElement foot) => (_filter, _foot) = (filter, foot);
        public UiElement? Mount(string mount, IReadOnlyDictionary<string, string> inputs, Action<string> raise) =>
            mount switch { "view.filters" => _filter, "view.foot" => _foot, _ => null };
    }

    /// <summary>The rule note's own colour: the inspector's `().`
    /// instruction line reads in <c>theme.colors.textDisabled</c>, a paint
    /// decision the styles language does not carry, so the blade owns it.</summary>
    sealed class RuleNoteText : TextBlock
    {
        protected override void OnDraw(SKCanvas canvas)
        {
            // The colour is read at every draw, so the note follows theme changes.
            Color = Theme.Current.Color.TextDisabled;
            base.OnDraw(canvas);
        }
    }
    /// <summary>docs/ui/result-views/settings/measures.md rows 7, 11, 12,
    /// and the reference's blade constants beside in-window captures.</summary>
    public static class Measures
    {
        public const float HeaderTitleRow = 22f, HeaderCountsRow = 18f;
        public const float SubheadSize = 12.5f;
        public const float BladeInset = 16f, IdentifierSize = 15f, MetaSize = 12f;
        public const float BladeWidth = 340f, BladeMin = 260f, BladeMax = 560f, SplitterThickness = 5f;
        public const float RuleNoteSize = 11f;
        public const float EmptyTitleSize = 13f, EmptyCountSize = 12.5f, EmptyBodySize = 12f, EmptyGap = 4f;
    }
}
