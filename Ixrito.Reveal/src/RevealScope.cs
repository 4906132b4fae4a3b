using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Reveal;

/// <summary>
/// The set of node and edge ids that may be painted so far. Everything outside it stays empty canvas.
/// Nodes and edges reveal as separate scopes—an edge can be reached before its destination node is painted.
/// Empty by default: an empty loom paints nothing.
/// </summary>
public sealed record RevealScope(IReadOnlySet<string> NodeIds, IReadOnlySet<string> EdgeIds)
{
    public static RevealScope None { get; } = new(new HashSet<string>(), new HashSet<string>());

    /// <summary>
    /// Ids match exactly by ordinal comparison, and duplicate ids collapse into one entry.
    /// </summary>
    public static RevealScope All(IEnumerable<string> nodeIds, IEnumerable<string> edgeIds) =>
        new(nodeIds.ToHashSet(System.StringComparer.Ordinal), edgeIds.ToHashSet(System.StringComparer.Ordinal));

    /// <summary>
    /// A scope holding only edges, or only nodes, still counts as non-empty.
    /// </summary>
    public bool IsEmpty => NodeIds.Count == 0 && EdgeIds.Count == 0;
    public bool IncludesNode(string id) => NodeIds.Contains(id);
    public bool IncludesEdge(string id) => EdgeIds.Contains(id);
}
