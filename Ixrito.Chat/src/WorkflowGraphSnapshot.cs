using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// A portable JSON form of a <see cref="WorkflowGraph"/> — its nodes and their edges, minus the layout, which is rebuilt when
/// the graph is loaded back in. It is how a workflow's graph is stored alongside its YAML: the YAML stays the exchange format
/// the runtime reads, the snapshot keeps the authoring canvas intact across entity versions.
/// </summary>
public static class WorkflowGraphSnapshot
{
    /// <summary>
    /// Property names are written in camelCase and matched case-insensitively on read, and null
    /// values are left out of the written text.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Serializes the graph to its portable JSON text.</summary>
    public static string Write(WorkflowGraph graph)
    {
        // Port sides are not stored; Read always rebuilds an edge's source as an Out port and its
        // target as an In port.
        var snapshot = new Snapshot(
            [.. graph.Nodes.Select(n => new NodeState(n.Id, n.Kind, n.Title, n.Detail, n.Position.X, n.Position.Y, n.InPortCount, n.OutPortCount, n.IsStart))],
            [.. graph.Edges.Select(e => new EdgeState(e.Id, e.From.NodeId, e.From.Index, e.To.NodeId, e.To.Index, e.Condition))]);
        return JsonSerializer.Serialize(snapshot, Options);
    }

    /// <summary>Builds a graph from a snapshot's JSON text. Throws <see cref="JsonException"/> if the text is not a snapshot.</summary>
    public static WorkflowGraph Read(string json)
    {
        // A JSON text of just null deserializes to null, so it is reported the same way as text
        // that does not fit the shape.
        var snapshot = JsonSerializer.Deserialize<Snapshot>(json, Options)
                       ?? throw new JsonException("That is not a workflow graph snapshot.");
        var graph = new WorkflowGraph();
        foreach (var n in snapshot.Nodes)
            graph.Nodes.Add(new WorkflowGraphNode
            {
                Id = n.Id,
                Kind = n.Kind,
                Title = n.Title,
                Detail = n.Detail,
                Position = new SKPoint(n.X, n.Y),
                InPortCount = n.InPortCount,
                OutPortCount = n.OutPortCount,
                IsStart = n.IsStart
            });
        // Edges are added after every node, so the node ids they refer to are already in the
        // graph.
        foreach (var e in snapshot.Edges)
            graph.Edges.Add(new WorkflowGraphEdge
            {
                Id = e.Id,
                From = new WorkflowPortRef(e.FromNode, WorkflowPortSide.Out, e.FromIndex),
                To = new WorkflowPortRef(e.ToNode, WorkflowPortSide.In, e.ToIndex),
                Condition = e.Condition
            });
        return graph;
    }

    private sealed record Snapshot(IReadOnlyList<NodeState> Nodes, IReadOnlyList<EdgeState> Edges);

    private sealed record NodeState(string Id, WorkflowStepKind Kind, string Title, string Detail,
        float X, float Y, int InPortCount, int OutPortCount, bool IsStart);

    private sealed record EdgeState(string Id, string FromNode, int FromIndex, string ToNode, int ToIndex, string Condition);
}
