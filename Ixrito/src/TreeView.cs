using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SkiaSharp;

namespace Ixrito;

/// <summary>A node in a <see cref="TreeView"/>.</summary>
public class TreeNode
{
    /// <summary>The node's label text.</summary>
    [Description("The node's label text.")]
    public string Text { get; set; } = "";

    /// <summary>
    /// Optional glyph drawn before the text; None for no icon.
    /// </summary>
    [Description("Optional glyph drawn before the text; None for no icon.")]
    public IconGlyph IconGlyph { get; set; }

    /// <summary>Tint for the node's glyph; null follows the theme (TextMuted). Semantic colors (amber folders, blue forms) read best while text stays theme-colored.</summary>
    [Description("Tint for the node's glyph; null follows the theme (TextMuted). Semantic colors (amber folders, blue forms) read best while text stays theme-colored.")]
    public SKColor? IconColor { get; set; }

    /// <summary>Whether children are shown. Direct writes are picked up next frame; use <see cref="TreeView.SetExpanded"/> to also raise <see cref="TreeView.NodeExpandedChanged"/>.</summary>
    [Description("Whether children are shown. Direct writes are picked up next frame; use TreeView.SetExpanded to also raise NodeExpandedChanged.")]
    public bool IsExpanded { get; set; }

    /// <summary>Child nodes; nodes with children get an expander chevron.</summary>
    [Description("Child nodes; nodes with children get an expander chevron.")]
    public List<TreeNode> Children { get; } = new();

    /// <summary>
    /// Optional coloured token drawn before the label in its own aligned
    /// column — an HTTP method, a log level, a status. Empty/null draws
    /// nothing and the label starts where it otherwise would.
    /// </summary>
    [Description("Optional coloured token drawn before the label in its own aligned column — an HTTP method, a log level, a status. Empty/null draws nothing and the label starts where it otherwise would.")]
    public string? Prefix { get; set; }

    /// <summary>Tint for the <see cref="Prefix"/> token; null follows the theme (TextMuted). This is where the row's meaning is carried — the label stays theme-coloured.</summary>
    [Description("Tint for the Prefix token; null follows the theme (TextMuted). This is where the row's meaning is carried — the label stays theme-coloured.")]
    public SKColor? PrefixColor { get; set; }

    /// <summary>
    /// Optional short pill drawn after the label — an origin, a state, a
    /// count. Empty/null draws nothing.
    /// </summary>
    [Description("Optional short pill drawn after the label — an origin, a state, a count. Empty/null draws nothing.")]
    public string? Badge { get; set; }

    /// <summary>Tint for the <see cref="Badge"/> pill's text and border; null follows the theme (TextMuted).</summary>
    [Description("Tint for the Badge pill's text and border; null follows the theme (TextMuted).")]
    public SKColor? BadgeColor { get; set; }

    /// <summary>Arbitrary app data carried by the node.</summary>
    [Description("Arbitrary app data carried by the node.")]
    public object? Tag { get; set; }
}

/// <summary>
/// A hierarchical tree of expandable nodes with optional icon glyphs
/// — the folder tree, flow lists. The selection is lifted into
/// <see cref="SelectedNode"/> (raising <see cref="SelectedNodeChanged"/>).
/// </summary>
public class TreeView : Panel
{
    private const float Pad = 4f;

    private readonly ScrollView _scroller;
    private readonly ItemsHost _host;
    private const float EmptyPad = 12f;

    /// <summary>The root nodes.</summary>
    [Description("The root nodes.")]
    public List<TreeNode> Nodes { get; } = new();

    /// <summary>Uniform height of each visible row.</summary>
    [Description("Uniform height of each visible row.")]
    public float RowHeight { get; set; } = 26f;

    /// <summary>Node text size; compact trees (e.g. connector endpoints) use ~12.</summary>
    [Description("Node text size; compact trees (e.g. connector endpoints) use ~12.")]
    public float FontSize { get; set; } = 13f;

    /// <summary>Horizontal indent added per depth level.</summary>
    [Description("Horizontal indent added per depth level.")]
    public float Indent { get; set; } = 18f;

    /// <summary>
    /// The currently-selected node, or null. Raises
    /// <see cref="SelectedNodeChanged"/> and scrolls into view.
    /// </summary>
    [Description("The selected node, or null. Raises SelectedNodeChanged and scrolls into view.")]
    public TreeNode? SelectedNode
    {
        get => _selectedNode;
        set
        {
            // Compared by reference, so reassigning the same node raises nothing and does not
            // scroll, while a different node with equal text still counts as a change.
            if (ReferenceEquals(_selectedNode, value))
                return;
            _selectedNode = value;
            // Handlers run before the scroll, and a handler that sets SelectedNode again re-enters
            // this setter.
            SelectedNodeChanged?.Invoke(value);
            if (value is not null)
                ScrollToNode(value);
        }
    }
    private TreeNode? _selectedNode;

    /// <summary>
    /// Maps a node to its stable id for the id-based API
    /// (<see cref="SelectedId"/>/<see cref="ExpandedIds"/>). Defaults
    /// to <c>node.Tag as string ?? node.Text</c>; set it when two nodes
    /// can share text.
    /// </summary>
    public Func<TreeNode, string?> NodeId { get; set; } = n => n.Tag as string ?? n.Text;

    /// <summary>
    /// The selected node's id (see <see cref="NodeId"/>), or null.
    /// Setting an unknown id clears the selection.
    /// </summary>
    [Description("The selected node's id (see NodeId), or null. Setting an unknown id clears the selection.")]
    public string? SelectedId
    {
        get => SelectedNode is { } n ? NodeId(n) : null;
        set
        {
            if (value is null)
            {
                SelectedNode = null;
                return;
            }
            // Ids are compared ordinally in pre-order, collapsed subtrees included, so when
            // several nodes share an id the first one reached wins.
            foreach (var node in Descend(Nodes))
            {
                if (string.Equals(NodeId(node), value, System.StringComparison.Ordinal))
                {
                    // Reveal the node so SelectedNode never points at a hidden row.
                    foreach (var ancestor in AncestorsOf(node))
                        ancestor.IsExpanded = true;
                    SelectedNode = node;
                    return;
                }
            }
            SelectedNode = null;
        }
    }

    /// <summary>
    /// The ids of the expanded nodes (see <see cref="NodeId"/>).
    /// Setting expands those and collapses the rest. Both directions go
    /// through expand/collapse, so NodeExpandedChanged fires per node.
    /// </summary>
    [Description("The ids of the expanded nodes (see NodeId). Setting expands those and collapses the rest.")]
    public IReadOnlyList<string> ExpandedIds
    {
        // Nodes whose NodeId returns null are left out, so their expansion cannot be restored
        // through this list.
        get => [.. Descend(Nodes).Where(n => n.IsExpanded)
            .Select(NodeId).OfType<string>()];
        set
        {
            // A null list counts as empty and collapses every node.
            var keep = new HashSet<string>(value ?? System.Array.Empty<string>(),
                System.StringComparer.Ordinal);
            foreach (var node in Descend(Nodes))
            {
                // A node with a null id always ends up collapsed. Collapsing an ancestor of the
                // selection moves the selection onto it through SetExpanded.
                bool want = NodeId(node) is { } id && keep.Contains(id);
                if (node.IsExpanded != want)
                    SetExpanded(node, want);
            }
        }
    }

    /// <summary>
    /// Every node in the forest, depth-first pre-order.
    /// </summary>
    public static IEnumerable<TreeNode> Descend(IEnumerable<TreeNode> nodes)
    {
        // Collapsed subtrees are visited too. Each yielded node passes through one nested iterator
        // per level above it.
        System.ArgumentNullException.ThrowIfNull(nodes);
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Descend(node.Children))
                yield return child;
        }
    }

    /// <summary>
    /// Returns the chain from the root down to the node's parent, matched by reference; empty for a
    /// root or for a node not under Nodes.
    /// </summary>
    private IEnumerable<TreeNode> AncestorsOf(TreeNode node)
    {
        var trail = new List<TreeNode>();
        bool Walk(IEnumerable<TreeNode> nodes, List<TreeNode> path)
        {
            foreach (var candidate in nodes)
            {
                if (ReferenceEquals(candidate, node))
                {
                    trail.AddRange(path);
                    return true;
                }
                path.Add(candidate);
                if (Walk(candidate.Children, path))
                    return true;
                // Backtrack so path only ever holds the chain to the current candidate.
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }
        Walk(Nodes, new List<TreeNode>());
        return trail;
    }

    /// <summary>Sentence shown when the tree has no rows. Null draws nothing.</summary>
    [Description("Sentence shown when the tree has no rows. Null draws nothing.")]
    public string? EmptyMessage { get; set; }

    /// <summary>Raised when <see cref="SelectedNode"/> changes, with the new node or null.</summary>
    [Description("Raised when SelectedNode changes, with the new node or null.")]
    public event System.Action<TreeNode?>? SelectedNodeChanged;

    /// <summary>Raised when a node is expanded or collapsed through the
    /// TreeView (chevron, keyboard, <see cref="SetExpanded"/>).</summary>
    [Description("Raised when a node is expanded or collapsed through the TreeView (chevron, keyboard, SetExpanded).")]
    public event System.Action<TreeNode, bool>? NodeExpandedChanged;

    /// <summary>Raised on a right-click, with the node under it
    /// (null for empty space) and the scene point.</summary>
    [Description("Raised on a right-click, with the node under it (null for empty space) and the scene point.")]
    public event System.Action<TreeNode?, SKPoint>? ContextRequested;

    protected internal override bool OnContextRequested(PointerEvent e)
    {
        // Without subscribers the right-click is left to the base class rather than consumed here.
        if (ContextRequested == null)
            return base.OnContextRequested(e);
        ContextRequested(NodeAt(e.Position), e.Position);
        return true;
    }

    /// <summary>Sets the expanded state and raises
    /// <see cref="NodeExpandedChanged"/> when it changes.</summary>
    public void SetExpanded(TreeNode node, bool expanded)
    {
        if (node.IsExpanded == expanded)
            return;
        // The flag is set before the selection moves because the SelectedNode setter re-flattens
        // through ScrollToNode and must already see the collapsed state.
        node.IsExpanded = expanded;
        // Collapsing over the selection moves it to the collapsed node, so the selection never
        // sits on a hidden row; SelectedNodeChanged then fires before NodeExpandedChanged.
        if (!expanded
            && SelectedNode is { } sel
            && IsAncestorOf(node, sel))
            SelectedNode = node;
        NodeExpandedChanged?.Invoke(node, expanded);
    }

    /// <summary>The row node at a scene point (the whole row is the hit
    /// target), or null for empty space/between rows.</summary>
    public TreeNode? NodeAt(SKPoint point)
    {
        return FindAt(this, point);
    }

    private static TreeNode? FindAt(UiElement element, SKPoint point)
    {
        // The first row whose bounds contain the point wins; parked pool rows have a null Node and
        // no hit testing, so they never match.
        if (element is NodeRow { Node: { } node, IsHitTestVisible: true } row
            && row.Bounds.Contains(point.X, point.Y))
            return node;
        foreach (var child in element.Children)
        {
            if (FindAt(child, point) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>Expands the node's ancestors and scrolls it into view.</summary>
    public void EnsureVisible(TreeNode node)
    {
        // Flatten first so _parents reflects the current Nodes and expansion.
        Flatten();
        // Each collapsed ancestor raises NodeExpandedChanged as it opens; ones already expanded
        // return early in SetExpanded.
        foreach (var ancestor in AncestorsOf(node))
            SetExpanded(ancestor, true);
        ScrollToNode(node);
    }

    /// <summary>
    /// Walks _parents as filled by the last Flatten; false when the node was not reached by it.
    /// </summary>
    private bool IsAncestorOf(TreeNode ancestor, TreeNode node)
    {
        TreeNode? parent;
        while (_parents.TryGetValue(node, out parent) && parent is not null)
        {
            if (ReferenceEquals(parent, ancestor))
                return true;
            node = parent;
        }
        return false;
    }

    /// <summary>Raised while a row drags past the click threshold
    /// (scene coords) — hosts can show a ghost.</summary>
    [Description("Raised while a row drags past the click threshold (scene coords) — hosts can show a ghost.")]
    public event System.Action<TreeNode, SKPoint>? NodeDragMoved;

    /// <summary>Raised when a row drag releases: the dragged node and
    /// the node under the pointer (null over empty space). Hosts
    /// decide what a drop means (e.g. moving a file into a folder).</summary>
    [Description("Raised when a row drag releases: the dragged node and the node under the pointer (null over empty space). Hosts decide what a drop means (e.g. moving a file into a folder).")]
    public event System.Action<TreeNode, TreeNode?>? NodeDropped;

    public TreeView()
    {
        IsFocusable = true;
        CornerRadius = 8f;
        _host = new ItemsHost(this);
        _scroller = new ScrollView
        {
            Content = _host,
            CornerRadius = 8f,
            ContentInsetRight = 14f,
        };
        Children.Add(_scroller);
        Children.Add(_empty);
    }

    /// <summary>
    /// True renders without the card chrome (background, border, radius) —
    /// for embedding flush inside a drawer or panel that provides its own
    /// surface.
    /// </summary>
    [Description("True renders without the card chrome (background, border, radius) — for embedding flush inside a drawer or panel that provides its own surface.")]
    public bool Chromeless { get; set; }

    /// <summary>Selected-node fill; null follows the theme (Accent).</summary>
    public SKColor? SelectionBackground { get; set; }

    /// <summary>Selected-node text/glyph/pill tint; null follows the theme (TextOnAccent).</summary>
    public SKColor? SelectionTextColor { get; set; }

    /// <summary>Width of the leftmost column the rows' Prefix tokens
    /// share. Computed in Flatten from every node's Prefix, so labels
    /// align without every row left-padding its own text. 0 when no
    /// node has a prefix.</summary>
    internal float PrefixColumnWidth { get; private set; }

    /// <summary>
    /// Walks every node, collapsed ones included, so the column width stays put when rows expand or
    /// collapse. With a widest prefix of 38 px the column is 48 px.
    /// </summary>
    private void MeasurePrefixColumn()
    {
        float max = 0;
        using var font = Theme.Current.Typography.Font(FontSize);
        var walk = new Stack<TreeNode>(Nodes);
        while (walk.Count > 0)
        {
            var node = walk.Pop();
            if (node.Prefix is { Length: > 0 } p)
                max = System.Math.Max(max, font.MeasureText(p));
            foreach (var child in node.Children)
                walk.Push(child);
        }
        PrefixColumnWidth = max > 0 ? max + 10f : 0f; // ~10px gutter to the label
    }

    private readonly List<(TreeNode Node, int Depth)> _visible = new();
    private readonly Dictionary<TreeNode, TreeNode?> _parents = new();
    private readonly TextBlock _empty = new() { FontSize = 12.5f };

    /// <summary>
    /// The empty message while there are no root nodes, otherwise null.
    /// </summary>
    public string? ShownEmptyMessage => Nodes.Count == 0 ? EmptyMessage : null;

    public override void Layout()
    {
        // Flatten before base.Layout so the ItemsHost, laid out there, binds rows to the current
        // visible list.
        Flatten();
        _scroller.ArrangeExact(Bounds);
        var msg = ShownEmptyMessage;
        // Only shown while Nodes is empty. The box keeps a top pad but no bottom pad, and its
        // width is clamped at 0 for very narrow trees.
        if (!string.IsNullOrEmpty(msg))
        {
            _empty.Text = msg!;
            _empty.ArrangeExact(SKRect.Create(
                Bounds.Left + EmptyPad, Bounds.Top + EmptyPad,
                System.Math.Max(0, Bounds.Width - 2 * EmptyPad),
                System.Math.Max(0, Bounds.Height - EmptyPad)));
        }
        else
        {
            // Cleared and given an empty rect so the text block draws nothing while rows exist.
            _empty.Text = "";
            _empty.ArrangeExact(SKRect.Empty);
        }
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        // base.OnDraw is skipped too, so neither background nor border is painted.
        if (Chromeless) return;
        base.OnDraw(canvas);
        var theme = Theme.Current;
        using var border = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = IsFocused ? 2f : 1.5f,
            Color = !IsEffectivelyEnabled ? theme.Color.BorderDisabled
                : IsFocused ? theme.Color.Accent : theme.Color.Border,
            IsAntialias = true,
        };
        canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
    }

    protected override SKColor ResolveBackground(ThemeData theme) =>
        Background ?? (IsEffectivelyEnabled ? theme.Color.Surface : theme.Color.ControlDisabled);

    protected internal override bool OnKeyDown(KeyEvent e)
    {
        // With no nodes, or before the first layout, keys fall through unhandled.
        if (_visible.Count == 0)
            return false;
        var sel = SelectedNode;
        // -1 when nothing is selected or the selection is not in the last flattened list; Down
        // then picks the first row and Up the last.
        int idx = sel is null ? -1 : _visible.FindIndex(v => ReferenceEquals(v.Node, sel));

        switch (e.Key)
        {
            case Key.Down:
                // Clamped at the ends: Down on the last row reassigns the same node, which the
                // setter ignores.
                SelectedNode = _visible[idx < 0 ? 0 : System.Math.Min(idx + 1, _visible.Count - 1)].Node;
                return true;
            case Key.Up:
                SelectedNode = _visible[idx < 0 ? _visible.Count - 1 : System.Math.Max(idx - 1, 0)].Node;
                return true;
            case Key.Right:
                if (SelectedNode is not { } n)
                    break;
                // Right on a leaf is consumed without doing anything.
                if (n.Children.Count == 0)
                    return true;
                if (!n.IsExpanded)
                    SetExpanded(n, true);
                else
                    SelectedNode = n.Children[0];
                return true;
            case Key.Left:
                if (SelectedNode is not { } node)
                    break;
                // On a root that is collapsed or a leaf, Left is consumed without moving.
                if (node.IsExpanded && node.Children.Count > 0)
                    SetExpanded(node, false);
                else if (_parents.TryGetValue(node, out var parent) && parent is not null)
                    SelectedNode = parent;
                return true;
            case Key.Home:
                SelectedNode = _visible[0].Node;
                return true;
            case Key.End:
                SelectedNode = _visible[^1].Node;
                return true;
            case Key.Enter:
                // Enter on a leaf returns false, leaving the key to other handlers.
                if (SelectedNode is { Children: { Count: > 0 } } s)
                {
                    SetExpanded(s, !s.IsExpanded);
                    return true;
                }
                break;
        }
        return false;
    }

    /// <summary>Bounds of the node's row, or empty when it has none.</summary>
    public SKRect BoundsOfNodeForTest(TreeNode node) => _host.BoundsOfNodeForTest(node);

    private void Flatten()
    {
        MeasurePrefixColumn();
        _visible.Clear();
        _parents.Clear();
        var stack = new Stack<(TreeNode node, int depth)>();
        // Roots are pushed in reverse so popping yields them in list order; children likewise,
        // giving pre-order. For roots A and B, with A expanded over child C, _visible is A(0),
        // C(1), B(0).
        for (int i = Nodes.Count - 1; i >= 0; i--)
            stack.Push((Nodes[i], 0));
        while (stack.Count > 0)
        {
            var (node, depth) = stack.Pop();
            _visible.Add((node, depth));
            // Parents are recorded for the children of every visited row, expanded or not, so
            // _parents covers the visible rows and their direct children only.
            foreach (var child in node.Children)
                _parents[child] = node;
            if (node.IsExpanded)
                for (int i = node.Children.Count - 1; i >= 0; i--)
                    stack.Push((node.Children[i], depth + 1));
        }
    }

    private void ScrollToNode(TreeNode node)
    {
        Flatten();
        int index = _visible.FindIndex(v => ReferenceEquals(v.Node, node));
        if (index < 0)
            return;
        // The same position ItemsHost gives the row. For index 5, Pad 4 and RowHeight 26, y is
        // 134; with a 100 px viewport at offset 0 the offset becomes 60, bringing the row's bottom
        // edge to the viewport bottom.
        float y = Pad + index * RowHeight;
        float view = _scroller.Bounds.Height;
        // Before the scroller is laid out its height is 0 and scrolling is skipped.
        if (view <= 0)
            return;
        if (y < _scroller.ScrollOffset)
            _scroller.ScrollOffset = y;
        else if (y + RowHeight > _scroller.ScrollOffset + view)
            _scroller.ScrollOffset = y + RowHeight - view;
    }

    private sealed class ItemsHost : UiElement
    {
        private TreeView Owner;
        private readonly List<NodeRow> _pool;
        public ItemsHost(TreeView owner)
        {
            Owner = owner;
            _pool = new List<NodeRow>();
        }

        internal SKRect BoundsOfNodeForTest(TreeNode node)
        {
            foreach (var row in _pool)
                if (ReferenceEquals(row.Node, node))
                    return row.Bounds;
            return SKRect.Empty;
        }

        public override void Layout()
        {
            var visible = Owner._visible;
            // Content height is the top Pad plus the rows, with no bottom pad: 3 rows of 26 give
            // 82.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Pad + visible.Count * Owner.RowHeight));
            // The pool only grows; surplus rows are parked rather than removed.
            while (_pool.Count < visible.Count)
            {
                var row = new NodeRow(Owner);
                _pool.Add(row);
                Children.Add(row);
            }
            for (int i = 0; i < _pool.Count; i++)
            {
                var row = _pool[i];
                if (i >= visible.Count)
                {
                    // Parked rows get an empty rect, no hit testing and a null Node, so they
                    // neither draw nor match NodeAt.
                    row.ArrangeExact(SKRect.Empty);
                    row.IsHitTestVisible = false;
                    row.Node = null;
                    continue;
                }
                (row.Node, row.Depth) = visible[i];
                row.IsHitTestVisible = true;
                row.ArrangeExact(SKRect.Create(
                    Bounds.Left + Pad, Bounds.Top + Pad + i * Owner.RowHeight,
                    Bounds.Width - 2 * Pad, Owner.RowHeight));
            }
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
        }
    }

    // One pooled row; the host rebinds Node/Depth as the visible set
    // changes (collapse/expand).
    private sealed class NodeRow : UiElement
    {
        private TreeView Owner;
        public TreeNode? Node;
        public int Depth;
        private bool _pressWasOnChevron;
        private SKPoint _pressPoint;
        private bool _dragging;
        private bool _dropped;

        public NodeRow(TreeView owner) => Owner = owner;

        /// <summary>
        /// 20 px wide at the depth indent, matching the x advance OnDraw reserves for the chevron.
        /// </summary>
        private SKRect ChevronZone() =>
            SKRect.Create(Bounds.Left + Depth * Owner.Indent, Bounds.Top, 20f, Bounds.Height);

        protected internal override void OnPointerDown(PointerEvent e)
        {
            // Only nodes with children have a chevron to hit, and a press there never starts a
            // drag.
            _pressWasOnChevron = Node is { Children.Count: > 0 } && ChevronZone().Contains(e.Position.X, e.Position.Y);
            _pressPoint = e.Position;
            _dragging = false;
            _dropped = false;
        }

        protected internal override void OnPointerMove(PointerEvent e)
        {
            if (!IsPressed || _pressWasOnChevron || Node is not { } n)
                return;
            if (!_dragging)
            {
                float dx = e.Position.X - _pressPoint.X, dy = e.Position.Y - _pressPoint.Y;
                // 36 is a 6 px radius squared: a move of 4 px right and 4 px down gives 32, which
                // is still a click.
                if (dx * dx + dy * dy < 36f)
                    return;
                _dragging = true;
            }
            Owner.NodeDragMoved?.Invoke(n, e.Position);
        }

        protected internal override void OnPointerUp(PointerEvent e)
        {
            if (_dragging && Node is { } n)
            {
                // Set only after a real drag, so OnClick swallows the click raised for this same
                // release.
                _dropped = true;
                // Read the hovered element from the pointer; by release time the
                // pressed node is the press target, not the drop target.
                Owner.NodeDropped?.Invoke(n, Owner.NodeAt(e.Position));
            }
            _dragging = false;
        }

        protected internal override void OnClick()
        {
            if (_dropped) { _dropped = false; return; } // drag, not a click
            if (Node is not { } n)
                return;
            // A chevron click toggles expansion without changing the selection.
            if (_pressWasOnChevron)
                Owner.SetExpanded(n, !n.IsExpanded);
            else
                Owner.SelectedNode = n;
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            if (Node is not { } node)
                return;
            var theme = Theme.Current;
            bool enabled = IsEffectivelyEnabled;
            bool selected = ReferenceEquals(Owner.SelectedNode, node);
            using var p = new SKPaint { IsAntialias = true };
            if (selected)
            {
                p.Color = !enabled ? theme.Color.AccentDisabled
                    : Owner.SelectionBackground ?? theme.Color.Accent;
                canvas.DrawRoundRect(Bounds, 5f, 5f, p);
            }
            else if (IsHovered && enabled)
            {
                p.Color = theme.Interaction.HoverColor(theme.Color.Surface,
                    theme.Color.Text, theme.Color.SurfaceHover);
                canvas.DrawRoundRect(Bounds, 5f, 5f, p);
            }
            float x = Bounds.Left + Depth * Owner.Indent;
            SKColor text = !enabled ? theme.Color.TextDisabled
                : selected ? Owner.SelectionTextColor ?? theme.Color.TextOnAccent : theme.Color.Text;
            SKColor glyph = !enabled ? theme.Color.TextDisabled
                : selected ? Owner.SelectionTextColor ?? theme.Color.TextOnAccent : theme.Color.TextMuted;
            if (node.Children.Count > 0)
            {
                IconRenderer.Draw(canvas,
                    node.IsExpanded ? IconGlyph.ChevronDown : IconGlyph.ChevronRight,
                    SKRect.Create(x + 2f, Bounds.MidY - 7f, 14f, 14f), glyph, 1.5f);
            }
            x += 20f;

            // Skia reports Ascent as negative, so with ascent -12 and descent 3 the baseline sits
            // 4.5 px below the row's middle.
            using var font = theme.Typography.Font(Owner.FontSize);
            using var paint = new SKPaint { Color = text, IsAntialias = true };
            // Text baseline centred from the font's Ascent/Descent.
            float baselineY = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;

            // A prefix replaces the icon, so a node with a Prefix never draws its IconGlyph. The
            // label then starts at the shared column edge, so labels line up across rows whatever
            // each prefix's own width.
            if (node.Prefix is { Length: > 0 } prefix)
            {
                using var prefixPaint = new SKPaint
                {
                    Color = selected ? Owner.SelectionTextColor ?? theme.Color.TextOnAccent
                        : node.PrefixColor ?? glyph,
                    IsAntialias = true,
                };
                canvas.DrawText(prefix, x, baselineY, SKTextAlign.Left, font, prefixPaint);
                x += Owner.PrefixColumnWidth; // shared, measured column = aligned labels
            }
            else if (node.IconGlyph != IconGlyph.None)
            {
                // IconColor is dropped while disabled so the glyph greys out with the text.
                var tint = enabled ? node.IconColor ?? text : text;
                IconRenderer.Draw(canvas, node.IconGlyph,
                    SKRect.Create(x, Bounds.MidY - 8f, 16f, 16f), tint);
                x += 22f;
            }

            canvas.DrawText(node.Text, x, baselineY, SKTextAlign.Left, font, paint);

            // Badge after the label (origins, states): the shared pill,
            // vertically centred on the row.
            if (node.Badge is { Length: > 0 } badge)
            {
                // Badge text is 2 px smaller than the label but never below 8.
                using var badgeFont = theme.Typography.Font(System.Math.Max(8f, Owner.FontSize - 2f));
                float labelWidth = font.MeasureText(node.Text);
                // The pill starts 8 px after the measured label end and is 16 px tall, centred on
                // the row.
                var zone = SKRect.Create(x + labelWidth + 8f, Bounds.MidY - 8f,
                    ChipRenderer.Width(badgeFont, badge), 16f);
                var tint = selected ? Owner.SelectionTextColor ?? theme.Color.TextOnAccent
                    : node.BadgeColor ?? theme.Color.TextMuted;
                ChipRenderer.Draw(canvas, zone, badge, tint, badgeFont);
            }
        }
    }
}
