namespace Ixrito.DataFactory.Application.Builder;

/// <summary>
/// Lays a shape out as it is drawn (§6.8, §10) — parallel work beside parallel work,
/// one step at a time.
///
/// This is shared because two places must agree on it: the builder's own diagram and
/// the engine's report, which is "the same shape as the builder". Computing it twice
/// is how a report comes to place a pipeline's steps differently from the pipeline.
///
/// A pure computation, and the shape's own node order is its tie-break within a level.
/// </summary>
public static class FlowLayout
{
    /// <summary>
    /// With no roots and no edges, every node still gets its own level in node order.
    /// </summary>
    public static IReadOnlyList<FlowSegment> Compute(PipelineGraph graph)
    {
        var depth = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var root in graph.Roots)
        {
            depth[root] = 0;
        }

        // Relax the longest-path depths pass by pass; at most |nodes| + 1 passes,
        // stopping early once nothing changes.
        for (var pass = 0; pass < graph.Nodes.Count + 1; pass++)
        {
            var changed = false;
            foreach (var e in graph.Edges)
            {
                // Edges whose source has no depth yet are skipped this pass; a later pass picks
                // them up once the source is reached.
                if (!depth.TryGetValue(e.FromId, out var d))
                {
                    continue;
                }

                var next = d + 1;
                if (depth.TryGetValue(e.ToId, out var cur) && cur >= next)
                {
                    continue;
                }

                // Keeps the largest depth seen, so a node reached by paths of length 1 and 3 sits
                // at depth 3, after every step that feeds it.
                depth[e.ToId] = next;
                changed = true;
            }

            if (!changed)
            {
                break;
            }
        }

        var maxDepth = depth.Count == 0 ? -1 : depth.Values.Max();
        foreach (var n in graph.Nodes)
        {
            if (!depth.ContainsKey(n.Id))
            {
                // Each unreachable node gets a depth one past the current maximum. With reachable
                // depths 0–2 and two stray nodes, those land at 3 and 4, in node order.
                depth[n.Id] = ++maxDepth; // unreachable from a root: keep it visible
            }
        }

        var segments = new List<FlowSegment>();
        // Levels come out in ascending depth, so a roots-only graph gives one segment per depth
        // starting at zero. Each unreachable node then gets a segment of its own after the
        // reachable ones.
        foreach (var level in depth.GroupBy(kv => kv.Value).OrderBy(g => g.Key))
        {
            var ids = level.Select(kv => kv.Key).OrderBy(id => IndexOf(graph, id)).ToArray();

            // Split the level into lanes by the branch of the first arrow reaching each
            // node; nodes without a branch label share one lane.
            var lanes = ids
                .GroupBy(id => graph.Edges.FirstOrDefault(e => e.ToId == id)?.Branch)
                .Select(g => new FlowLane(g.Key, g.ToList()))
                .ToArray();

            // A level always has at least one node, so the grouping always yields a lane; the
            // fallback keeps a segment from ever being empty.
            segments.Add(new FlowSegment(lanes.Length == 0 ? [new FlowLane(null, ids)] : lanes));
        }

        return segments;
    }

    private static int IndexOf(PipelineGraph graph, string id)
    {
        for (var i = 0; i < graph.Nodes.Count; i++)
        {
            if (graph.Nodes[i].Id == id)
            {
                return i;
            }
        }

        // An id not among the nodes sorts after every known one.
        return int.MaxValue;
    }
}
