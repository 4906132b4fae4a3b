using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// The value behind the workflow canvas — one node per step, one edge per route, plus the render-only run
/// state drawn on top of them.
///
/// The connect gate, the hit geometry and the lookups are plain value arithmetic, kept apart from the control.
/// <see cref="RectOf"/> and <see cref="PortCentre"/> take their geometry from <see cref="WorkflowNodeMetrics"/>,
/// so drawing and inspection use the same numbers.
/// </summary>
public sealed class WorkflowGraph
{
    public List<WorkflowGraphNode> Nodes { get; } = new();
    public List<WorkflowGraphEdge> Edges { get; } = new();

    /// <summary>
    /// A null id gives null rather than a search. If ids repeat, the first node in list order wins.
    /// </summary>
    public WorkflowGraphNode? Node(string id)
        => id is null ? null : Nodes.FirstOrDefault(n => n.Id == id);

    public WorkflowGraphEdge? Edge(string id)
        => id is null ? null : Edges.FirstOrDefault(e => e.Id == id);

    /// <summary>The bounding rectangle of every node, for fitting the view to the graph.</summary>
    public SKRect ContentBounds
    {
        get
        {
            // An empty graph gives an empty rect, so callers fitting the view must handle zero
            // size.
            if (Nodes.Count == 0) return SKRect.Empty;
            // The union is seeded from a real node, so the result covers only node rects.
            SKRect total = RectOf(Nodes[0]);
            foreach (WorkflowGraphNode node in Nodes.Skip(1)) total.Union(RectOf(node));
            return total;
        }
    }

    public static SKRect RectOf(WorkflowGraphNode node)
        => WorkflowNodeMetrics.RectOf(node.Position, node.OutPortCount, node.InPortCount);

    /// <summary>
    /// The connect gate: may this port be connected to that one.
    ///
    /// A link must run from an output port to an input port of a different step in this graph, and the same
    /// pair of ports may be linked only once.
    /// </summary>
    public bool CanConnect(WorkflowPortRef from, WorkflowPortRef to, out string? reason)
    {
        reason = null;
        // Direction is checked first, so a reversed drag reports the direction reason even when
        // the other checks would also fail.
        if (from.Side != WorkflowPortSide.Out || to.Side != WorkflowPortSide.In)
        {
            reason = "A connection runs from an output port to an input port.";
            return false;
        }
        if (from.NodeId == to.NodeId)
        {
            reason = "A step cannot connect to itself.";
            return false;
        }
        // This runs after the self-link check, so a link to one missing step reports "itself" when
        // both ids match.
        if (Node(from.NodeId) is null || Node(to.NodeId) is null)
        {
            reason = "One end of this connection is not a step in this workflow.";
            return false;
        }
        // Duplicates are found by comparing both port refs with ==, so the same pair of nodes may
        // still be linked through different port indexes.
        if (Edges.Any(e => e.From == from && e.To == to))
        {
            reason = "These ports are already connected.";
            return false;
        }
        return true;
    }

    /// <summary>The point a link or a connect-drag is drawn to/from — both ends, the same number.</summary>
    public SKPoint PortCentre(WorkflowPortRef port)
    {
        WorkflowGraphNode? node = Node(port.NodeId);
        // An unknown node gives (0,0) instead of throwing, so a link to a removed step is drawn to
        // the origin.
        if (node is null) return default;
        int count = port.Side == WorkflowPortSide.In ? node.InPortCount : node.OutPortCount;
        // The count is floored at 1, so a node declaring zero ports still gives a position instead
        // of dividing by zero.
        return WorkflowNodeMetrics.PortCentre(RectOf(node), port.Side, port.Index, Math.Max(1, count));
    }
}

/// <summary>
/// One step of the workflow as the canvas sees it, including its position on the canvas.
/// </summary>
public sealed class WorkflowGraphNode
{
    public required string Id { get; init; }
    public WorkflowStepKind Kind { get; init; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public int InPortCount { get; set; } = 1;
    public int OutPortCount { get; set; } = 1;
    /// <summary>The labels of the output ports.</summary>
    public IReadOnlyList<string> OutPortLabels { get; set; } = Array.Empty<string>();
    public SKPoint Position { get; set; }
    public bool IsStart { get; set; }

    // Run overlay — render-only, never read by CanConnect.
    public WorkflowRunState RunState { get; set; }
    public bool HasError { get; set; }
}

/// <summary>How an edge is drawn — no stored geometry.</summary>
public sealed class WorkflowGraphEdge
{
    public required string Id { get; init; }
    public required WorkflowPortRef From { get; init; }
    public required WorkflowPortRef To { get; init; }
    /// <summary>The human text the editor shows for this route.</summary>
    public string Condition { get; set; } = "";
    public bool HasError { get; set; }
    public bool NotTaken { get; set; }
}
