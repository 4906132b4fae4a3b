using System.ComponentModel;
using SkiaSharp;
using Ixrito;

namespace Ixrito.Chat;

/// <summary>A zoomable, pannable editor for a <see cref="WorkflowGraph"/>: nodes, edges, selection, connect drags, context menus and a run-state overlay.</summary>
public sealed partial class WorkflowCanvas : ZoomPanSurface
{
    /// <summary>Below this zoom, node and edge text is not drawn.</summary>
    public const float TextZoomFloor = 0.55f;

    /// <summary>Whether node and edge text is drawn at the current <see cref="ZoomPanSurface.Zoom"/>.</summary>
    public bool LabelsVisible => Zoom >= TextZoomFloor;
    /// <summary>
    /// Selection lists are replaced wholesale by SetSelection, never edited in place, so a
    /// WorkflowSelection handed out earlier keeps its ids.
    /// </summary>
    List<string> _selectedNodes = [];
    List<string> _selectedEdges = [];
    /// <summary>
    /// Cached edge polylines keyed by edge id; an entry stays valid only while its matching
    /// _polylineKeys entry equals the current endpoint key.
    /// </summary>
    readonly Dictionary<string, SKPoint[]> _polylines = new(StringComparer.Ordinal);
    /// <summary>
    /// Each selected node's position when a move drag began; every pointer move recomputes
    /// positions from these starts plus the total delta, so snapping never accumulates drift.
    /// </summary>
    readonly Dictionary<string, SKPoint> _moveStart = new(StringComparer.Ordinal);

    // Gesture state.
    Mode _mode;
    /// <summary>
    /// The press point in graph space, the origin for the move delta and the drag threshold.
    /// </summary>
    SKPoint _pressContent; // graph
    WorkflowPortRef? _connectFrom;
    SKPoint _connectTo; // graph — the cursor, drawn as the in-flight drag
    bool _moved;
    /// <summary>
    /// The node a plain click on an already-selected node narrows the selection to, applied on
    /// release only if the drag never moved.
    /// </summary>
    string? _collapseTo;

    public WorkflowCanvas()
    {
        SnapUnit = 10f; // nodes snap to a 10pt grid
    }

    /// <summary>The graph being drawn.</summary>
    public WorkflowGraph Graph { get; set; } = new();

    /// <summary>Draws the canvas inert — pan and select still work, editing does not. The run view.</summary>
    [Description("Draws the canvas inert — pan and select still work, editing does not. The run view.")]
    public bool ReadOnly { get; set; }

    /// <summary>Fires whenever the selection changes.</summary>
    public event Action<WorkflowSelection>? SelectionChanged;

    /// <summary>Fires after every committed document mutation.</summary>
    public event Action<WorkflowEdit>? Edited;

    /// <summary>The output port a connect drag is in flight from, while one is in flight.</summary>
    public WorkflowPortRef? ConnectingFrom => _connectFrom;

    /// <summary>The current selection, as a value object.</summary>
    public WorkflowSelection Selection => new(_selectedNodes, _selectedEdges);

    protected override SKRect ContentBounds => Graph.ContentBounds;

    // --- run overlay (cross-thread seam) -------------------------------------

    readonly object _runGate = new();
    /// <summary>
    /// Filled by any thread under _runGate and drained on the layout pass; the graph nodes
    /// themselves are only written in DrainRunStates.
    /// </summary>
    readonly List<(string NodeId, WorkflowRunState State)> _pendingRunStates = new();

    /// <summary>Posts one node's run state. Safe from any thread; applied on the next <see cref="Layout"/>.</summary>
    public void PostRunState(string nodeId, WorkflowRunState state)
    {
        lock (_runGate)
        {
            _pendingRunStates.Add((nodeId, state));
        }
    }

    /// <summary>Clears every node's overlay back to <see cref="WorkflowRunState.Idle"/>.</summary>
    public void PostRunReset()
    {
        lock (_runGate)
        {
            // A reset drops any states still queued, so a stale Running or Failed posted before
            // the reset cannot land after it.
            _pendingRunStates.Clear();
            foreach (WorkflowGraphNode node in Graph.Nodes)
            {
                _pendingRunStates.Add((node.Id, WorkflowRunState.Idle));
            }
        }
    }

    /// <summary>Applies every state posted since the last drain, as a <see cref="Layout"/> pass does.</summary>
    public void PumpForTest() => DrainRunStates();

    void DrainRunStates()
    {
        (string NodeId, WorkflowRunState State)[] drained;
        lock (_runGate)
        {
            if (_pendingRunStates.Count == 0)
            {
                return;
            }

            // Copy out and clear inside the lock, then apply outside it, so posting threads wait
            // only for the swap and not for the graph walk.
            drained = _pendingRunStates.ToArray();
            _pendingRunStates.Clear();
        }

        foreach ((string nodeId, WorkflowRunState state) in drained)
        {
            WorkflowGraphNode? node = Graph.Node(nodeId);
            // A state for a node deleted since it was posted is silently dropped.
            if (node is not null)
            {
                node.RunState = state;
            }
        }
    }

    /// <summary>Applies any posted run state before arranging.</summary>
    public override void Layout()
    {
        DrainRunStates();
        base.Layout();
    }

    /// <summary>Centres the viewport on node <paramref name="nodeId"/>. A no-op for an unknown id.</summary>
    public void CenterOn(string nodeId)
    {
        WorkflowGraphNode? node = Graph.Node(nodeId);
        if (node is not null)
        {
            SKRect rect = WorkflowGraph.RectOf(node);
            CenterOn(new SKPoint(rect.MidX, rect.MidY));
        }
    }

    /// <summary>The port a graph-space point falls in — topmost node first (later in the list draws on top).</summary>
    public WorkflowPortRef? PortAt(SKPoint graph)
    {
        // Reverse order matches draw order, so the node drawn on top wins a hit where nodes
        // overlap.
        foreach (WorkflowGraphNode node in Enumerable.Reverse(Graph.Nodes))
        {
            SKRect rect = WorkflowGraph.RectOf(node);
            // Out ports are tested before In ports, so where the two overlap a press starts a
            // connect rather than landing on an input.
            foreach (WorkflowPortSide side in new[] { WorkflowPortSide.Out, WorkflowPortSide.In })
            {
                int count = side == WorkflowPortSide.In ? node.InPortCount : node.OutPortCount;
                for (int i = 0; i < count; i++)
                {
                    if (WorkflowNodeMetrics.PortHit(WorkflowNodeMetrics.PortCentre(rect, side, i, count), graph, Zoom))
                    {
                        return new WorkflowPortRef(node.Id, side, i);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>The node under <paramref name="graph"/>'s point — topmost node first (later in the list draws on top).</summary>
    public WorkflowGraphNode? NodeAt(SKPoint graph) => Enumerable.Reverse(Graph.Nodes).FirstOrDefault(n => WorkflowGraph.RectOf(n).Contains(graph.X, graph.Y));

    /// <summary>The edge whose polyline passes near <paramref name="graph"/>'s point.</summary>
    public WorkflowGraphEdge? EdgeAt(SKPoint graph) => Graph.Edges.FirstOrDefault(e => WorkflowNodeMetrics.EdgeHit(Polyline(e), graph, Zoom));

    /// <summary>The endpoint key each cached polyline was computed for, so a polyline is recomputed only when its endpoints move.</summary>
    readonly Dictionary<string, string> _polylineKeys = new(StringComparer.Ordinal);

    SKPoint[] Polyline(WorkflowGraphEdge edge)
    {
        SKPoint from = Graph.PortCentre(edge.From), to = Graph.PortCentre(edge.To);
        // The key holds both endpoint coordinates, so moving either node changes it and forces a
        // fresh polyline; an unchanged edge reuses its array.
        string key = $"{edge.Id}|{from.X},{from.Y}|{to.X},{to.Y}";
        if (_polylines.TryGetValue(edge.Id, out SKPoint[]? cached) && _polylineKeys.TryGetValue(edge.Id, out string? cachedKey) && cachedKey == key)
        {
            return cached;
        }

        SKPoint[] points = WorkflowNodeMetrics.EdgePolyline(from, to, 24);
        _polylines[edge.Id] = points;
        _polylineKeys[edge.Id] = key;
        return points;
    }

    /// <summary>Replaces the selection wholesale. Fires <see cref="SelectionChanged"/> only when the result actually differs.</summary>
    public void SetSelection(WorkflowSelection selection)
    {
        // Duplicates are dropped first so the comparison below and the stored lists never count an
        // id twice.
        List<string> nodes = [.. selection.NodeIds.Distinct(StringComparer.Ordinal)];
        List<string> edges = [.. selection.EdgeIds.Distinct(StringComparer.Ordinal)];
        // The comparison is order-sensitive: the same ids in another order counts as a change and
        // fires SelectionChanged.
        if (nodes.SequenceEqual(_selectedNodes, StringComparer.Ordinal) && edges.SequenceEqual(_selectedEdges, StringComparer.Ordinal))
        {
            return;
        }

        _selectedNodes = nodes;
        _selectedEdges = edges;
        SelectionChanged?.Invoke(Selection);
    }

    /// <inheritdoc cref="ZoomPanSurface.ClearSelection"/>
    public override void ClearSelection() => SetSelection(WorkflowSelection.None);

    // --- pointer --------------------------------------------------------------

    protected override bool OnContentPointerDown(PointerEvent e, SKPoint graph)
    {
        _pressContent = graph;
        _moved = false;
        // Shift or Control both mean extend: toggle the item instead of replacing the selection.
        bool extending = (e.Modifiers & (KeyModifiers.Shift | KeyModifiers.Control)) != 0;

        // Only output ports start a connect; pressing an input falls through to the node under it.
        // A read-only canvas never starts one.
        if (!ReadOnly && PortAt(graph) is { Side: WorkflowPortSide.Out } port)
        {
            _mode = Mode.Connect;
            _connectFrom = port;
            _connectTo = graph;
            return true; // claimed so the canvas does not also pan
        }

        if (NodeAt(graph) is { } node)
        {
            // A plain press on an already-selected node keeps the group selected so the whole
            // group can be dragged; the narrowing to this node waits for release.
            if (!extending && !Selection.HasNode(node.Id))
            {
                Toggle(node.Id, isNode: true, additive: false);
            }
            else if (extending)
            {
                Toggle(node.Id, isNode: true, additive: true);
            }

            // In read-only mode selection still changes, but no move state is set up.
            if (ReadOnly)
            {
                _mode = Mode.None;
                return true;
            }

            _mode = Mode.MoveNodes;
            _collapseTo = extending ? null : node.Id;
            BeginMove();
            return true;
        }

        if (EdgeAt(graph) is { } edge)
        {
            Toggle(edge.Id, isNode: false, additive: extending);
            _mode = Mode.None;
            return true;
        }

        _mode = Mode.None;
        return false;
    }

    protected override void OnContentPointerMove(PointerEvent e, SKPoint graph)
    {
        switch (_mode)
        {
            case Mode.MoveNodes:
                SKPoint delta = new(graph.X - _pressContent.X, graph.Y - _pressContent.Y);
                // The threshold is in screen units: graph delta times Zoom, so the same 3-pixel
                // manhattan distance counts as a drag at any zoom.
                if ((Math.Abs(delta.X) + Math.Abs(delta.Y)) * Zoom > 3f)
                {
                    _moved = true;
                }

                foreach ((string id, SKPoint start) in _moveStart)
                {
                    if (Graph.Node(id) is { } node)
                    {
                        // Positions snap each move, so a node only ever rests on the snap grid.
                        node.Position = new SKPoint(Snap(start.X + delta.X), Snap(start.Y + delta.Y));
                    }
                }

                break;
            case Mode.Connect:
                _connectTo = graph;
                break;
        }
    }

    void BeginMove()
    {
        _moveStart.Clear();
        foreach (string id in Selection.NodeIds)
        {
            if (Graph.Node(id) is { } node)
            {
                _moveStart[id] = node.Position;
            }
        }
    }

    protected override void OnContentPointerUp(PointerEvent e, SKPoint graph)
    {
        switch (_mode)
        {
            case Mode.MoveNodes:
                if (_moved)
                {
                    // Counts nodes captured at drag start, which skips selected ids no longer in
                    // the graph.
                    int moved = _moveStart.Count;
                    Edited?.Invoke(new WorkflowEdit(WorkflowEditKind.MoveNodes, "move", moved == 1 ? "Move 1 step" : $"Move {moved} steps"));
                }
                else if (_collapseTo is { } id)
                {
                    SetSelection(new WorkflowSelection([id], []));
                }

                _collapseTo = null;
                break;
            case Mode.Connect:
                CommitConnect();
                break;
        }

        _mode = Mode.None;
    }

    void CommitConnect()
    {
        WorkflowPortRef? from = _connectFrom;
        _connectFrom = null;
        // _connectFrom is cleared before validation so the in-flight preview stops drawing whether
        // or not the connect commits.
        if (from is null || PortAt(_connectTo) is not { } to || !Graph.CanConnect(from.Value, to, out _))
        {
            return; // a drop off a port just cancels
        }

        // "e" plus the first eight hex digits of a GUID, nine characters in all; shorter ids, so a
        // clash is possible though unlikely.
        string id = $"e{Guid.NewGuid():N}"[..9];
        Graph.Edges.Add(new WorkflowGraphEdge { Id = id, From = from.Value, To = to });
        SetSelection(new WorkflowSelection([], [id]));
        Edited?.Invoke(new WorkflowEdit(WorkflowEditKind.Connect, id, "Connect two steps"));
    }

    void Toggle(string id, bool isNode, bool additive)
    {
        List<string> nodes = [.. _selectedNodes];
        List<string> edges = [.. _selectedEdges];
        List<string> target = isNode ? nodes : edges;
        if (!additive)
        {
            nodes.Clear();
            edges.Clear();
            // target is re-pointed after clearing; it already refers to the same list, and the
            // reassignment keeps that explicit.
            target = isNode ? nodes : edges;
            target.Add(id);
        }
        else if (!target.Remove(id))
        {
            target.Add(id);
        }

        SetSelection(new WorkflowSelection(nodes, edges));
    }

    protected override void OnMarqueeCommitted(SKRect box)
    {
        List<string> nodes = [.. Graph.Nodes.Where(n => WorkflowGraph.RectOf(n).IntersectsWith(box)).Select(n => n.Id)];
        // An edge is caught by the marquee if any sampled polyline point lies inside the box, not
        // only when wholly enclosed.
        List<string> edges = [.. Graph.Edges.Where(e => Polyline(e).Any(p => box.Contains(p.X, p.Y))).Select(e => e.Id)];
        SetSelection(new WorkflowSelection(nodes, edges));
    }

    // --- context menu ---------------------------------------------------------

    protected override bool OnContextRequested(PointerEvent e)
    {
        if (ReadOnly || Scene is not { } scene)
        {
            return false;
        }

        SKPoint graphPoint = ToContent(e.Position);
        WorkflowGraphNode? node = NodeAt(graphPoint);
        if (node is not null)
        {
            // Right-clicking an unselected node selects it alone, so the menu's Delete and Cut act
            // on what was clicked; a node already in a group leaves the group intact.
            if (!Selection.NodeIds.Contains(node.Id))
            {
                SetSelection(new WorkflowSelection([node.Id], []));
            }
        }

        scene.OpenContextMenu(node is not null ? NodeMenu(node) : CanvasMenu(graphPoint), e.Position);
        return true;
    }

    IReadOnlyList<MenuItem> CanvasMenu(SKPoint graphPoint)
    {
        MenuItem add = new() { Text = "Add node" };
        foreach ((WorkflowStepKind kind, string label, string detail) in AddNodeItems)
        {
            // Copied into a loop-local so each menu item's lambda captures its own kind.
            WorkflowStepKind placed = kind;
            MenuItem item = new() { Text = label, ShortcutText = detail };
            item.Clicked += () => AddNode(placed, graphPoint);
            add.Items.Add(item);
        }

        MenuItem paste = new() { Text = "Paste", IsEnabled = _clipboard is not null };
        paste.Clicked += () => PasteAt(graphPoint);
        MenuItem fit = new() { Text = "Zoom to fit" };
        fit.Clicked += FitToView;
        return [add, paste, MenuItem.Separator(), fit];
    }

    IReadOnlyList<MenuItem> NodeMenu(WorkflowGraphNode node)
    {
        MenuItem cut = new() { Text = "Cut" };
        // Cut copies only the clicked node but deletes the whole selection, which may hold more.
        cut.Clicked += () => { Copy(node); DeleteSelection(); };
        MenuItem copy = new() { Text = "Copy" };
        copy.Clicked += () => Copy(node);
        MenuItem duplicate = new() { Text = "Duplicate" };
        duplicate.Clicked += () => Duplicate(node);
        // The footprint a delete will take, readable before it is committed.
        int incident = Graph.Edges.Count(e => e.From.NodeId == node.Id || e.To.NodeId == node.Id);
        MenuItem delete = new()
        {
            Text = "Delete node",
            ShortcutText = incident switch { 0 => null, 1 => "removes 1 connection", _ => $"removes {incident} connections" },
            TextColor = Theme.Current.Color.StatusFail,
        };
        delete.Clicked += () => DeleteSelection();
        return [cut, copy, duplicate, MenuItem.Separator(), delete];
    }

    /// <summary>The node a copy is holding (see <see cref="Copy"/>).</summary>
    WorkflowGraphNode? _clipboard;

    /// <summary>
    /// The clipboard holds a reference to the live node, so edits made to it before pasting appear
    /// in the paste; a deleted node can still be pasted.
    /// </summary>
    void Copy(WorkflowGraphNode node) => _clipboard = node;

    /// <summary>Holds <paramref name="node"/> for a later paste, as the context menu's Copy does.</summary>
    public void CopyForTest(WorkflowGraphNode node) => Copy(node);

    /// <summary>Drops the held node at <paramref name="graphPoint"/> as a fresh one with its own id, selected, firing <see cref="Edited"/>. Returns null when there is nothing to paste.</summary>
    public WorkflowGraphNode? PasteAt(SKPoint graphPoint)
    {
        WorkflowGraphNode? source = _clipboard;
        if (source is null)
        {
            return null;
        }

        WorkflowGraphNode node = AddNode(source.Kind, graphPoint);
        node.Title = source.Title;
        node.Detail = source.Detail;
        // InPortCount is not copied; AddNode sets it to 1 for every kind.
        node.OutPortCount = source.OutPortCount;
        return node;
    }

    /// <summary>A copy of <paramref name="source"/> offset a little so it is not invisibly stacked on top of it — no edges, the same fresh-node rule as <see cref="PasteAt"/>.</summary>
    public WorkflowGraphNode Duplicate(WorkflowGraphNode source)
    {
        // Offset 24 on both axes before snapping; with the 10pt grid, a node at (100, 100) lands
        // at (120, 120) after rounding to the grid.
        WorkflowGraphNode node = AddNode(source.Kind, new SKPoint(source.Position.X + 24f, source.Position.Y + 24f));
        node.Title = source.Title;
        node.Detail = source.Detail;
        node.OutPortCount = source.OutPortCount;
        return node;
    }

    /// <summary>The labels of the context menu a right-click at <paramref name="graphPoint"/> would show, in order, with separators as "—".</summary>
    public IReadOnlyList<string> ContextMenuLabelsForTest(SKPoint graphPoint)
    {
        List<string> labels = [];
        WorkflowGraphNode? node = NodeAt(graphPoint);
        labels.AddRange((node is not null ? NodeMenu(node) : CanvasMenu(graphPoint)).Select(i => i.IsSeparator ? "—" : i.Text));
        return labels;
    }

    /// <summary>The "Add node" submenu's entries, in order.</summary>
    public static IReadOnlyList<string> AddNodeLabels
    {
        get
        {
            List<string> labels = [];
            labels.AddRange(AddNodeItems.Select(i => i.Label));
            return labels;
        }
    }

    /// <summary>Places a fresh node of <paramref name="kind"/> at <paramref name="graphPoint"/>, selected, and fires <see cref="Edited"/>.</summary>
    public WorkflowGraphNode AddNode(WorkflowStepKind kind, SKPoint graphPoint)
    {
        string id = $"n{Guid.NewGuid():N}"[..9];
        WorkflowGraphNode node = new()
        {
            Id = id,
            Kind = kind,
            Title = DefaultTitle(kind),
            Position = new SKPoint(Snap(graphPoint.X), Snap(graphPoint.Y)),
            OutPortCount = kind == WorkflowStepKind.Output ? 0 : kind == WorkflowStepKind.Approval ? 2 : 1,
            InPortCount = 1,
        };
        Graph.Nodes.Add(node);
        SetSelection(new WorkflowSelection([id], []));
        Edited?.Invoke(new WorkflowEdit(WorkflowEditKind.AddNode, id, "Add " + DefaultTitle(kind)));
        return node;
    }

    /// <summary>Removes every selected node and edge — and, for a deleted node, every edge touching it. Returns false (a no-op) for an empty selection or a read-only canvas.</summary>
    public bool DeleteSelection()
    {
        if (ReadOnly || Selection.IsEmpty)
        {
            return false;
        }

        HashSet<string> nodes = [.. Selection.NodeIds];
        HashSet<string> edges = [.. Selection.EdgeIds];
        // Edges touching a deleted node go too, so no edge is left pointing at a missing node.
        HashSet<string> incident = [.. Graph.Edges.Where(e => nodes.Contains(e.From.NodeId) || nodes.Contains(e.To.NodeId)).Select(e => e.Id)];
        int removedEdges = Graph.Edges.RemoveAll(e => edges.Contains(e.Id) || incident.Contains(e.Id));
        int removedNodes = Graph.Nodes.RemoveAll(n => nodes.Contains(n.Id));
        // A selection of ids no longer in the graph removes nothing; it then keeps the selection
        // and fires no edit.
        if (removedNodes + removedEdges == 0)
        {
            return false;
        }

        // Cleared after removal, so a SelectionChanged handler already sees the updated graph.
        ClearSelection();
        Edited?.Invoke(new WorkflowEdit(WorkflowEditKind.Delete, "delete", DeleteSummary(removedNodes, removedEdges)));
        return true;
    }

    static string DeleteSummary(int nodes, int edges) =>
        (nodes, edges) switch
        {
            (0, 1) => "Delete 1 connection",
            (0, _) => $"Delete {edges} connections",
            (1, 0) => "Delete 1 step",
            (_, 0) => $"Delete {nodes} steps",
            (1, 1) => "Delete 1 step and 1 connection",
            (1, var e) => $"Delete 1 step and {e} connections",
            (var n, 1) => $"Delete {n} steps and 1 connection",
            (var n, var e) => $"Delete {n} steps and {e} connections",
        };

    /// <summary>
    /// Returns handled only when something was actually deleted, so an empty selection lets the key
    /// pass on.
    /// </summary>
    protected override bool OnKeyDown(KeyEvent e) => e.Key is Key.Delete or Key.Backspace && DeleteSelection();

    static string DefaultTitle(WorkflowStepKind kind) => kind switch
    {
        WorkflowStepKind.Agent => "Agent",
        WorkflowStepKind.Tool => "Tool",
        WorkflowStepKind.Condition => "Condition",
        WorkflowStepKind.Approval => "Approval",
        WorkflowStepKind.FanOut => "Fan out",
        WorkflowStepKind.FanIn => "Fan in",
        WorkflowStepKind.SetVariable => "Set variable",
        WorkflowStepKind.SubWorkflow => "Sub-workflow",
        _ => "Output",
    };

    /// <summary>The bounds of the node with <paramref name="nodeId"/>, in content coordinates; <see cref="SKRect.Empty"/> if the id is unknown.</summary>
    public SKRect NodeBoundsForTest(string nodeId)
    {
        WorkflowGraphNode? node = Graph.Node(nodeId);
        return node is null ? SKRect.Empty : WorkflowGraph.RectOf(node);
    }

    /// <summary>Starts a connect drag from <paramref name="from"/> and extends it to <paramref name="toScene"/>, so a test can reach <see cref="CommitConnect"/> as a real drag does.</summary>
    public void BeginConnectForTest(WorkflowPortRef from, SKPoint toScene)
    {
        _connectFrom = from;
        _connectTo = toScene;
        _mode = Mode.Connect;
    }

    /// <summary>The polyline <see cref="WorkflowNodeMetrics.EdgePolyline"/> produced for an edge; empty for an unknown id.</summary>
    public IReadOnlyList<SKPoint> EdgePolylineForTest(string edgeId)
    {
        WorkflowGraphEdge? edge = Graph.Edge(edgeId);
        return edge is null ? Array.Empty<SKPoint>() : Polyline(edge);
    }

    static readonly (WorkflowStepKind Kind, string Label, string Detail)[] AddNodeItems =
    [
        (WorkflowStepKind.Agent, "Agent", "Run one of your Chat agents"),
        (WorkflowStepKind.Tool, "Tool", "Call one tool from the catalog or MCP"),
        (WorkflowStepKind.Condition, "Condition", "Switch — ordered cases + a default path"),
        (WorkflowStepKind.Approval, "Approval", "Pause and ask a human; approve · deny paths"),
        (WorkflowStepKind.FanOut, "Fan-out", "Split into parallel branches"),
        (WorkflowStepKind.FanIn, "Fan-in", "Wait for the branches taken, then merge"),
        (WorkflowStepKind.SetVariable, "Set variable", "Write a value any later node can read"),
        (WorkflowStepKind.SubWorkflow, "Sub-workflow", "Run another workflow as one step"),
        (WorkflowStepKind.Output, "Output", "Terminal — what the run returns"),
    ];

    enum Mode
    {
        None,
        MoveNodes,
        Connect,
    }
}
