using System.Reflection;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// A frame a design asked for: regions placed on a page, and a page host for whichever
/// region a screen may fill.
/// </summary>
public sealed class PatternFrameV2
{
    public PatternDocument Pattern { get; }
    public Grid Root { get; }
    /// <summary>Everything that could not be carried out, named and dropped.</summary>
    public IReadOnlyList<string> Problems { get; private init; } = Array.Empty<string>();
    /// <summary>Every structured input no toolkit value could be made for: region, input and type.</summary>
    public IReadOnlyList<string> Unset { get; private init; } = Array.Empty<string>();
    /// <summary>The regions folded away at the current breakpoint.</summary>
    public IReadOnlyList<string> Overflowing { get; private set; } = Array.Empty<string>();

    (PatternRegion First, PatternRegion Second, SplitPane Pane)? _split;
    // name -> PageHost for slots; ComponentInstance for components; UiElement for code
    readonly Dictionary<string, PageHost> _slots = new(StringComparer.Ordinal);
    readonly Dictionary<string, ComponentInstance> _components = new(StringComparer.Ordinal);
    readonly Dictionary<string, UiElement> _mounted = new(StringComparer.Ordinal);
    readonly Dictionary<string, UiElement> _cells = new(StringComparer.Ordinal);
    readonly List<GridLength> _columns = new();
    readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _builtWith = new(StringComparer.Ordinal);
    List<int> _keptColumns = new();
    readonly List<int> _rowMap = new();
    readonly List<Separator> _rules = new();
    readonly HashSet<string> _folded = new(StringComparer.Ordinal);

    PatternFrameV2(PatternDocument pattern, Grid root)
    {
        Pattern = pattern;
        Root    = root;
        _columns.AddRange(root.Columns);
        _rowMap.AddRange(Enumerable.Range(0, root.Rows.Count));
    }

    /// <summary>A named thing a region raised.</summary>
    public event Action<string, string>? Event;

    /// <summary>The page host in a slot region, or null.</summary>
    public PageHost? Slot(string region) => _slots.GetValueOrDefault(region);
    /// <summary>The instance in a component region, or null.</summary>
    public ComponentInstance? Component(string region) => _components.GetValueOrDefault(region);
    /// <summary>Whatever is in a region — the page, the instance, or the mounted code.</summary>
    public UiElement? Element(string region) => (UiElement?)Slot(region) ?? Component(region) ?? _mounted.GetValueOrDefault(region);

    public void Mount(string region, UiElement content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Mounting into a name that is not a slot region does nothing.
        if (_slots.TryGetValue(region, out var host)) host.Content = content;
    }

    /// <summary>Builds the frame for a pattern: every region placed on the grid and filled by its kind.</summary>
    public static PatternFrameV2 Build(PatternDocument pattern, ControlRegistry? registry = null,
        IHostValues? hostValues = null, IMountProvider? mounts = null,
        IReadOnlyDictionary<string, Dictionary<string, string>>? regionInputs = null)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        var controls = registry ?? ControlRegistry.Platform;
        var code     = mounts ?? NoMounts.Instance;
        var problems = new List<string>();
        var unset    = new List<string>();

        var grid = new Grid { RowSpacing = pattern.Grid.Gap, ColumnSpacing = pattern.Grid.Gap };
        foreach (var r in PatternRules.Rows(pattern)) grid.Rows.Add(r);
        foreach (var c in PatternRules.Columns(pattern)) grid.Columns.Add(c);

        var frame = new PatternFrameV2(pattern, grid) { Problems = problems, Unset = unset };
        frame._keptColumns = Enumerable.Range(0, grid.Columns.Count).ToList();

        foreach (var region in pattern.Regions)
        {
            // the region's own inputs, with whatever the host saved for that region written over them
            var tokens = new Dictionary<string, string>(region.Inputs, StringComparer.Ordinal);
            // Host-saved values replace pattern inputs key by key; keys the host did not save keep
            // the pattern's value.
            if (regionInputs != null && regionInputs.TryGetValue(region.Name, out var stored))
                foreach (var (key, value) in stored) tokens[key] = value;
            var inputs = tokens.ToDictionary(p => p.Key, p => HostValues.Resolve(p.Value, hostValues),
                StringComparer.Ordinal);

            UiElement? built = region.Kind switch
            {
                PatternRegionKind.Slot      => frame.BuildSlot(region),
                PatternRegionKind.Component => frame.BuildComponent(region, controls, tokens, inputs,
                                                   hostValues, problems, unset),
                PatternRegionKind.Code      => code.Mount(region.Mount ?? "", inputs,
                                                   name => frame.Event?.Invoke(region.Name, name)),
                _                           => null
            };
            // A region that builds nothing is reported and left off the grid, so Cell, Split and
            // folding all skip it.
            if (built == null) { problems.Add($"region '{region.Name}' ({region.Kind}) built nothing"); continue; }
            // Only code regions go into _mounted; slots and components are registered by their own
            // builders, so Element can look in all three without duplicates.
            if (region.Kind == PatternRegionKind.Code) frame._mounted[region.Name] = built;

            if (region.Scroll) built = Scrolled(built, region, problems);
            frame._cells[region.Name]  = built;
            // Records the instance's write count once its build-time inputs are set;
            // CollapseUnfilled compares against this to tell later writes from build-time ones.
            if (frame._components.TryGetValue(region.Name, out var filler)) frame._builtWith[region.Name] = filler.Writes;
            grid.Add(built,
                row:     region.Row,
                column:  region.Column,
                rowSpan: Math.Max(1, region.RowSpan),
                columnSpan: Math.Max(1, region.ColumnSpan));
        }
        return frame;
    }

    /// <summary>The content in a viewport, told to size itself, where it can; otherwise the content as it was.</summary>
    static UiElement Scrolled(UiElement child, PatternRegion region, List<string> problems)
    {
        // The assignments in the switch both set AutoSize and yield true; a grid counts only when
        // it wraps exactly one page host, the shape BuildSlot makes for padding.
        var takesOwnSize = child switch { PageHost p => p.AutoSize = true,
                                          ComponentInstance i => i.AutoSize = true,
                                          Grid g when g.Children is { Count: 1 } inside && inside[0] is PageHost nested
                                              => nested.AutoSize = true,
                                          _ => false };
        // a grid around a single page host sizes itself along with the host
        if (takesOwnSize && child is Grid built) built.AutoSize = true;
        if (!takesOwnSize)
        {
            problems.Add($"region '{region.Name}' says scroll, but a {region.Kind} region's content " +
                         $"sizes itself and the frame cannot make it — the mount has to");
            return child;
        }

        // Only a slot's viewport stretches its content to fill the viewport; component content
        // keeps its own height.
        var view = new ScrollView { Content = child, FillViewport = region.Kind == PatternRegionKind.Slot };
        // a form carries a ground; the viewport around it holds the same one
        if (child is ComponentInstance instance && instance.Component?.Root is Panel panel && panel.Background is { } fill)
            view.Background = fill;
        return view;
    }

    UiElement BuildSlot(PatternRegion region)
    {
        var host = new PageHost();
        // The slot is registered before any padding wrapper, so Slot and Mount reach the host
        // itself, not the grid around it.
        _slots[region.Name] = host;
        if (!region.HasPadding) return host;

        // the host in a grid, the padding on the grid
        var padded = new Grid { RowSpacing = 0, ColumnSpacing = 0,
                          Padding = region.Padding ?? default,
                          PaddingTop = region.PaddingTop,
                          PaddingHorizontal = region.PaddingHorizontal,
                          PaddingBottom = region.PaddingBottom,
                          Rows = { GridLength.Star(1) }, Columns = { GridLength.Star(1) } };
        padded.Add(host, 0, 0, 1, 1);
        return padded;
    }

    /// <summary>A one-pixel rule drawn along the bottom of a band, in a row of its own under it.</summary>
    public Separator? RuleBelow(string region)
    {
        var found = Pattern.Region(region);
        if (found == null) return null;

        // the row the rule goes after is the last one the band reaches
        var after = found.Row + Math.Max(1, found.RowSpan) - 1;
        if (after < 0 || after >= _rowMap.Count) return null;
        // The band's last designed row is mapped through _rowMap because earlier rules have
        // already pushed rows down; the rule goes in directly beneath it.
        var row = _rowMap[after] + 1;
        Root.Rows.Insert(row, GridLength.Pixels(1));
        foreach (var child in Root.Children)
        {
            // Children at or below the new row move down one; a child that spans across the
            // insertion point grows by one row so it still covers the same content.
            if (child.GridRow >= row) child.GridRow++;
            else if (child.GridRow + Math.Max(1, child.GridRowSpan) > row) child.GridRowSpan++;
        }
        // Keeps the designed-row to grid-row map in step with the inserted row, so later rules and
        // collapses still find their rows.
        for (var i = 0; i < _rowMap.Count; i++)
            if (_rowMap[i] >= row) _rowMap[i]++;

        var rule = new Separator { Orientation = Orientation.Horizontal, Thickness = 1 };
        Root.Add(rule, row: row, column: 0, rowSpan: 1, columnSpan: Math.Max(1, Root.Columns.Count));
        _rules.Add(rule);
        return rule;
    }

    /// <summary>
    /// One pane over two regions that sit side by side over the same rows, or null where they
    /// do not or a pane was already made.
    /// </summary>
    public SplitPane? Split(string first, string second)
    {
        var a = Pattern.Region(first);
        var b = Pattern.Region(second);
        if (a == null || b == null) return null;
        if (!_cells.TryGetValue(first, out var one) || !_cells.TryGetValue(second, out var two)) return null;
        if (a.Row != b.Row || Math.Max(1, a.RowSpan) != Math.Max(1, b.RowSpan)) return null;
        // Only one split pane per frame; the second region must start in the column right after
        // the first one ends.
        if (b.Column != a.Column + Math.Max(1, a.ColumnSpan) || _split != null) return null;

        // The pane takes the first cell's current grid row and span, which may already have
        // shifted from inserted rules.
        var rowStart = one.GridRow; var rowSpan = one.GridRowSpan;
        Root.Children.Remove(one); Root.Children.Remove(two);

        var pane = new SplitPane { Orientation = Orientation.Horizontal, First = one, Second = two };
        Root.Add(pane, row: rowStart, column: a.Column, rowSpan: rowSpan,
            columnSpan: b.Column + Math.Max(1, b.ColumnSpan) - a.Column);
        _split = (a, b, pane);
        return pane;
    }

    /// <summary>The element a region is filled with, or null.</summary>
    public UiElement? Cell(string region) => _cells.GetValueOrDefault(region);

    /// <summary>The named part of the form that an input binds to, or null.</summary>
    static T? Target<T>(ComponentInstance instance, string? bindsTo) where T : UiElement
    {
        var parts = bindsTo?.Split('.');
        if (parts is not { Length: >= 1 } || string.IsNullOrEmpty(parts[0])) return null;
        return instance.Component?.Find<T>(parts[0]);
    }

    UiElement? BuildComponent(PatternRegion region, ControlRegistry controls,
        Dictionary<string, string> tokens, Dictionary<string, string> inputs,
        IHostValues? hostValues, List<string> problems, List<string> unset)
    {
        if (string.IsNullOrEmpty(region.Component))
        {
            problems.Add($"region '{region.Name}' is a component region and names no component");
            return null;
        }

        var name = ComponentNames.For(region.Component);
        UiElement made;
        try { made = controls.CreateInstance(name); }
        catch (Exception error) when (error is MarkupException or InvalidOperationException)
        {
            problems.Add($"region '{region.Name}' places '{region.Component}', which did not build: {error.Message}");
            return null;
        }
        if (made is not ComponentInstance instance) return made;   // an authored sub-pane: no declared inputs or events

        _components[region.Name] = instance;

        foreach (var (input, value) in inputs)
        {
            // Input names match case-insensitively against the declared inputs, while region and
            // key lookups elsewhere stay ordinal.
            var declared = instance.Inputs.FirstOrDefault(i => string.Equals(i.Name, input, StringComparison.OrdinalIgnoreCase));
            if (declared == null) { problems.Add($"region '{region.Name}' sets '{input}', which {name} does not declare"); continue; }

            // a structured input takes its shape from the host; everything else is text, set as text
            var type = declared.Type;
            if (type != null && type.Length > 0 && Structured.Contains(type))
            {
                // Structured inputs resolve from the raw token, not the text-resolved value, so
                // the host can hand back an object such as a command list or a status.
                var bound = HostValues.ResolveValue(tokens.GetValueOrDefault(input), hostValues);
                var toolkit = ToolkitValue(type, bound);
                // A structured input with no toolkit shape is left at its default and listed in
                // Unset rather than in Problems.
                if (toolkit == null) { unset.Add($"{region.Name}.{input} ({type})"); continue; }
                if (!instance.TrySetInputValue(input, toolkit, out var why)) problems.Add($"region '{region.Name}'.{input}: {why}");

                // a status variable carries, alongside its state, the transitions the host derived;
                // the badge the input binds to takes those
                if (bound is HostStatus status && status.Transitions is { Count: > 0 }
                    && Target<StatusBadge>(instance, declared.BindsTo) is { } badge)
                {
                    // The badge's transitions are replaced, not appended, so applying a status
                    // again leaves no stale options.
                    badge.Transitions.Clear();
                    foreach (var t in status.Transitions)
                        badge.Transitions.Add(new StatusOption { Key = t.To, Label = t.Label });
                }
            }
            else if (!instance.TrySetInputFromText(input, value, out var why))
                problems.Add($"region '{region.Name}'.{input}: {why}");
        }

        foreach (var raised in instance.Events) Forward(instance, raised, region.Name);
        return instance;
    }

    /// <summary>A named event goes to the host, whichever part of the form it was raised on.</summary>
    void Forward(ComponentInstance instance, ComponentEvent raised, string region)
    {
        var form = instance.Component;
        if (form == null) return;
        var dot = raised.RaisedBy.IndexOf('.');
        // RaisedBy must be "part.event", with text on both sides of the first dot; anything else
        // is skipped without a report.
        if (dot <= 0 || dot == raised.RaisedBy.Length - 1) return;
        if (!form.Named.TryGetValue(raised.RaisedBy[..dot], out var part)) return;

        var member = part.GetType().GetEvent(raised.RaisedBy[(dot + 1)..], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        var handlerType = member?.EventHandlerType;
        if (handlerType == null) return;

        var name = raised.Name;
        var raise = new Action(() => Event?.Invoke(region, name));
        // Only handlers with zero or one parameter are wired; any other delegate shape leaves the
        // event unforwarded.
        var handler = handlerType.GetMethod("Invoke")!.GetParameters().Length switch
        {
            0 => Delegate.CreateDelegate(handlerType, raise, "Invoke"),
            1 => Arity1(handlerType, raise),
            _ => null
        };
        if (handler != null) member!.AddEventHandler(part, handler);
    }

    /// <summary>A handler that was given one thing, and names only the event.</summary>
    static Delegate? Arity1(Type handlerType, Action raise)
    {
        var argument = handlerType.GetMethod("Invoke")!.GetParameters()[0].ParameterType;
        var shaped = typeof(PatternFrameV2)
            .GetMethod(nameof(Ignoring), BindingFlags.Static | BindingFlags.NonPublic)!
            .MakeGenericMethod(argument).Invoke(null, [raise]);
        // Wraps the argument-ignoring Action<T> into the event's own delegate type, as
        // AddEventHandler needs an exact type match.
        return Delegate.CreateDelegate(handlerType, shaped!, "Invoke");
    }

    static Action<T> Ignoring<T>(Action raise) => _ => raise();

    static readonly HashSet<string> Structured = new(StringComparer.Ordinal)
        { "CommandBar", "Status", "Breadcrumb", "node[]", "section[]", "string[]", "id[]" };

    /// <summary>A host value shaped the way the toolkit asks for it.</summary>
    static object? ToolkitValue(string type, object? shape) => (type, shape) switch
    {
        ("CommandBar", IEnumerable<HostCommand> items) =>
            items.Select(c => new CommandBarItem
            {
                Name = c.Name, Text = c.Label, IsEnabled = c.Enabled,
                Glyph = Enum.TryParse<IconGlyph>(c.Glyph, ignoreCase: true, out var g) ? g : IconGlyph.None,
            }).ToList(),
        ("Breadcrumb", IEnumerable<HostCrumb> path) => path.Select(c => c.Label).ToList(),
        ("Status", HostStatus s) => new StatusOption { Key = s.Current, Label = s.Label ?? s.Current },
        _ => null
    };

    /// <summary>Collapses every region the pattern lets shrink to nothing that has not been filled since it was built.</summary>
    public void CollapseUnfilled()
    {
        // Collapsed regions are recomputed from scratch each time, so a region filled since the
        // last call opens back up.
        _collapsed.Clear();
        for (var i = 0; i < _columns.Count && i < Root.Columns.Count; i++) Root.Columns[i] = _columns[i];
        var rows = PatternRules.Rows(Pattern).ToList();
        for (var r = 0; r < rows.Count && r < _rowMap.Count; r++)
            if (_rowMap[r] < Root.Rows.Count) Root.Rows[_rowMap[r]] = rows[r];
        foreach (var region in Pattern.Regions)
        {
            if (region.Min != 0) continue;
            var unfilled = region.Kind switch
                {
                    PatternRegionKind.Slot      => _slots.GetValueOrDefault(region.Name)?.Content == null,
                    PatternRegionKind.Component => _components.GetValueOrDefault(region.Name) is { } built
                                                    && built.Writes == _builtWith.GetValueOrDefault(region.Name),
                    _ => false
                };
            if (unfilled) _collapsed.Add(region.Name);
        }
        ApplyCollapse();
    }

    /// <summary>Zero, for the column of every collapsed region that stands in no star column, and the row of every other.</summary>
    void ApplyCollapse()
    {
        var columns = PatternRules.Columns(Pattern);
        foreach (var region in Pattern.Regions)
        {
            // a region inside the split pane shows only while it is neither folded nor collapsed
            if (_split is { } split && (ReferenceEquals(split.First, region) || ReferenceEquals(split.Second, region))
                && Cell(region.Name) is { } takenBySplit)
                takenBySplit.IsVisible = !_folded.Contains(region.Name) && !_collapsed.Contains(region.Name);

            if (!_collapsed.Contains(region.Name)) continue;

            var span = Math.Max(1, region.ColumnSpan);
            var gives = true;
            // A region gives up its column only when all the columns it spans are fixed; a star
            // column would take the freed width back.
            for (var c = region.Column; c < region.Column + span && c < columns.Count; c++)
                if (columns[c].Type == GridUnitType.Star) gives = false;

            // only fixed columns: the column goes to nothing; otherwise the row does
            if (gives)
            {
                // The collapsed column is looked up by its designed index among the kept columns;
                // a column dropped at this breakpoint has no index here and is left alone.
                var kept = _keptColumns.IndexOf(region.Column);
                if (kept >= 0 && kept < Root.Columns.Count) Root.Columns[kept] = GridLength.Pixels(0);
            }
            else if (region.Row < _rowMap.Count && _rowMap[region.Row] < Root.Rows.Count)
                Root.Rows[_rowMap[region.Row]] = GridLength.Pixels(0);
        }
    }

    /// <summary>
    /// Widths from 1100 up are desktop and from 700 up tablet; 1099.5 is still tablet.
    /// </summary>
    public static string BreakpointFor(float width) => width switch
    {
        >= 1100 => "desktop",
        >= 700  => "tablet",
        _       => "phone"
    };

    /// <summary>Lays the frame out for the breakpoint a width falls in.</summary>
    public void ApplyWidth(float width) => ApplyBreakpoint(BreakpointFor(width));

    /// <summary>Whether a region stands only in fixed columns this breakpoint drops.</summary>
    bool IsFolded(PatternRegion region, int fixedKept)
    {
        var columns = PatternRules.Columns(Pattern);
        for (var c = region.Column; c < region.Column + Math.Max(1, region.ColumnSpan) && c < columns.Count; c++)
        {
            // A region reaching into any star column can stretch, so it is never folded.
            if (columns[c].Type == GridUnitType.Star) return false;   // the width can run
            var before = FixedColumnsBefore(c);
            if (before < fixedKept) return false;                     // this one was kept
        }
        // Only regions that start inside the designed columns fold; one placed past the last
        // column is left as it is.
        return region.Column < columns.Count;
    }

    /// <summary>How many fixed columns keep their place before this one.</summary>
    int FixedColumnsBefore(int column)
    {
        var columns = PatternRules.Columns(Pattern);
        var kept = 0;
        for (var c = 0; c < column && c < columns.Count; c++)
            if (columns[c].Type != GridUnitType.Star) kept++;
        return kept;
    }

    bool IsStar(int column) => column < PatternRules.Columns(Pattern).Count
                                && PatternRules.Columns(Pattern)[column].Type == GridUnitType.Star;

    /// <summary>Lays the columns out for a named breakpoint and folds whatever no longer fits.</summary>
    public void ApplyBreakpoint(string breakpoint)
    {
        ArgumentException.ThrowIfNullOrEmpty(breakpoint);
        var columns = PatternRules.ColumnsAt(Pattern, breakpoint);
        Root.Columns.Clear();
        foreach (var c in columns) Root.Columns.Add(c);
        _columns.Clear();
        _columns.AddRange(columns);
        // rows are not re-sized: the grid is the layer that keeps each
        // region in the row and column the pattern put it in

        var fixedKept = columns.Count(t => t.Type != GridUnitType.Star);

        var designed = PatternRules.Columns(Pattern);
        _keptColumns = new List<int>();
        var kept = 0;
        // Star columns are always kept; fixed columns are kept in order until the breakpoint's
        // fixed count runs out. With three fixed designed columns and two at this breakpoint, the
        // third fixed column is dropped.
        for (var c = 0; c < designed.Count; c++)
        {
            if (designed[c].Type == GridUnitType.Star) { _keptColumns.Add(c); continue; }
            if (kept++ < fixedKept) _keptColumns.Add(c);
        }

        // fold what does not fit rather than lay it over a neighbour
        Overflowing = Array.Empty<string>();
        var folded = new List<string>();
        foreach (var region in Pattern.Regions)
        {
            if (Cell(region.Name) is not { } elsewhere) continue;
            var fold = IsFolded(region, fixedKept);
            elsewhere.IsVisible = !fold;
            if (fold) folded.Add(region.Name);
            else
            {
                var at = _keptColumns.FindIndex(c => c >= region.Column);
                if (at >= 0) elsewhere.GridColumn = at;
                elsewhere.GridColumnSpan = Math.Min(Math.Max(1, region.ColumnSpan), Math.Max(1, columns.Count - elsewhere.GridColumn));
            }
        }
        Overflowing = folded;
        _folded.Clear();
        _folded.UnionWith(folded);
        // Rules span every column at the current breakpoint, however many it keeps.
        foreach (var rule in _rules) rule.GridColumnSpan = Math.Max(1, columns.Count);
        if (_split is { } split)
        {
            var (left, right, pane) = split;
            var from = left.Column; var to = right.Column + Math.Max(1, right.ColumnSpan);
            // Re-places the pane on the columns still kept: it starts at the first kept column
            // inside the pair's designed range and spans as many as survive. With none kept,
            // FindIndex gives -1 and the pane falls back to column 0, span 1.
            var mapped = _keptColumns.FindIndex(c => c >= from && c < to);
            pane.GridColumn = Math.Max(0, mapped);
            pane.GridColumnSpan = Math.Max(1, _keptColumns.Count(c => c >= from && c < to));
        }
        // Collapse runs after re-layout because folding rebuilds the columns and clears earlier
        // zero widths.
        ApplyCollapse();
    }
}
