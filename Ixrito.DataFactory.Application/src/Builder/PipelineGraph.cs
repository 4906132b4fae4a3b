using System.Collections.Generic;
using System.Linq;

namespace Ixrito.DataFactory.Application.Builder;

/// <summary>The serialisable shape of a pipeline under construction (§15). A directed graph of activities — unlike the linear
/// chain in <c>PipelineShape</c>, this has real branches for Switch and ForEach.</summary>
public sealed record PipelineGraph(
    string PipelineId,
    IReadOnlyList<ActivityNode> Nodes,
    IReadOnlyList<ActivityEdge> Edges,
    string TriggerLabel)
{
    /// <summary>
    /// First node with that id, or null. A node with no edges appears in both Roots and Tails, and
    /// an empty graph gives empty lists for both.
    /// </summary>
    public ActivityNode? Node(string id) => Nodes.FirstOrDefault(n => n.Id == id);

    /// <summary>Activities that run after nothing else — the pipeline's start points.</summary>
    public IReadOnlyList<string> Roots => [.. Nodes.Where(n => Edges.All(e => e.ToId != n.Id)).Select(n => n.Id)];

    /// <summary>Activities with nothing after them — a pipeline's end points.</summary>
    public IReadOnlyList<string> Tails => [.. Nodes.Where(n => Edges.All(e => e.FromId != n.Id)).Select(n => n.Id)];
}
