using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.DataFactory.Application.Builder;

/// <summary>
/// The pipeline-shape editor's model (§15): a <see cref="PipelineGraph"/> plus the edits that change it, each undoable. The
/// report already says what an activity is; this is where you change which activities there are and the order they run in —
/// the part the read-only report refuses to touch. Kept framework-free and UI-agnostic, so the edits are unit-testable and a
/// front end only renders this and renders activities.
/// </summary>
public sealed class GraphEditor
{
    private readonly List<PipelineGraph> _past = [];
    private readonly List<PipelineGraph> _future = [];

    public GraphEditor(PipelineGraph initial) => Graph = initial;

    public PipelineGraph Graph { get; private set; }
    public bool CanUndo => _past.Count > 0;
    public bool CanRedo => _future.Count > 0;

    /// <summary>Raised after every commit — undo/redo included — so whatever is drawing the graph can redraw.</summary>
    public event Action? Changed;

    private void Commit(PipelineGraph next)
    {
        // The outgoing graph is pushed before it is replaced; reversing these loses the state undo
        // must restore.
        _past.Add(Graph);
        _future.Clear(); // a new edit abandons whatever had been undone
        Graph = next;
        Changed?.Invoke();
    }

    public void Undo()
    {
        // Empty history is a no-op and raises no Changed.
        if (_past.Count == 0) return;
        _future.Add(Graph);
        Graph = _past[^1];
        _past.RemoveAt(_past.Count - 1);
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_future.Count == 0) return;
        _past.Add(Graph);
        Graph = _future[^1];
        _future.RemoveAt(_future.Count - 1);
        Changed?.Invoke();
    }

    /// <summary>A blank activity on the edge <c>beforeId</c>–someone is entered through: inserts between them.</summary>
    public ActivityNode InsertBefore(string beforeId, string title = "New activity")
    {
        var node = Draft(title);
        var nodes = Graph.Nodes.ToList();
        var beforeIdx = nodes.FindIndex(n => n.Id == beforeId);
        // An unknown beforeId places the node last in the list.
        nodes.Insert(beforeIdx < 0 ? nodes.Count : beforeIdx, node);

        var edges = new List<ActivityEdge>();
        foreach (var e in Graph.Edges)
            edges.Add(e.ToId == beforeId ? e with { ToId = node.Id } : e);
        edges.Add(new ActivityEdge(node.Id, beforeId));

        Commit(Graph with { Nodes = nodes, Edges = edges });
        return node;
    }

    /// <summary>A blank activity at the end of the pipeline, after every tail.</summary>
    public ActivityNode AddAtEnd(string title = "New activity")
    {
        var node = Draft(title);
        var edges = new List<ActivityEdge>(Graph.Edges);
        // Tails are read from the graph before the node is added. With no tails, as in an empty
        // graph, the node stays unconnected.
        foreach (var tail in Graph.Tails)
            edges.Add(new ActivityEdge(tail, node.Id));
        Commit(Graph with { Nodes = [.. Graph.Nodes, node], Edges = edges });
        return node;
    }

    public void Rename(string id, string title)
    {
        var node = Graph.Node(id);
        // Unknown ids and unchanged or blank titles commit nothing, so no empty undo step appears.
        if (node is null || node.Title == title || string.IsNullOrWhiteSpace(title)) return;
        Commit(Graph with
        {
            Nodes = [.. Graph.Nodes.Select(n => n.Id == id ? n with { Title = title } : n)],
        });
    }

    /// <summary>A copy of an activity — same kind and connections, a new id — for "make this once and adapt it".</summary>
    public ActivityNode? Duplicate(string id)
    {
        var node = Graph.Node(id);
        if (node is null) return null;
        // First free number from 2: duplicating "load" gives "load-2", or "load-3" if that exists.
        // The title takes the same number.
        var suffix = 2;
        while (Graph.Nodes.Any(n => n.Id == $"{id}-{suffix}")) suffix++;
        var copy = node with { Id = $"{id}-{suffix}", Title = $"{node.Title} {suffix}", Owner = ActivityOwner.Draft };

        var edges = new List<ActivityEdge>(Graph.Edges);
        foreach (var outOf in Graph.Edges.Where(e => e.FromId == id).ToArray())
            edges.Add(outOf with { FromId = copy.Id });
        foreach (var into in Graph.Edges.Where(e => e.ToId == id).ToArray())
            edges.Add(into with { ToId = copy.Id });

        Commit(Graph with { Nodes = [.. Graph.Nodes, copy], Edges = edges });
        return copy;
    }

    /// <summary>
    /// Remove an activity, reconnecting what was upstream of it to what was downstream so the pipeline stays one chain — so
    /// deleting the middle of A → B → C leaves A → C rather than cutting the pipeline in two.
    /// </summary>
    public void Delete(string id)
    {
        if (Graph.Node(id) is null) return;

        var into = Graph.Edges.Where(e => e.ToId == id).ToArray();
        var outOf = Graph.Edges.Where(e => e.FromId == id).ToArray();
        var edges = Graph.Edges.Where(e => e.FromId != id && e.ToId != id).ToList();
        // Joins every upstream node to every downstream one, keeping the incoming edge's branch.
        // A→B, X→B, B→C, B→D become A→C, A→D, X→C, X→D. A pair already joined is not added again,
        // whatever its branch.
        foreach (var a in into)
            foreach (var b in outOf)
                if (edges.All(e => !(e.FromId == a.FromId && e.ToId == b.ToId)))
                    edges.Add(new ActivityEdge(a.FromId, b.ToId, a.Branch));

        Commit(Graph with
        {
            Nodes = [.. Graph.Nodes.Where(n => n.Id != id)],
            Edges = edges,
        });
    }

    private ActivityNode Draft(string title)
    {
        // Not an existing id, rather than a count of drafts — one deleted and you could otherwise mint it again.
        var suffix = 1;
        while (Graph.Nodes.Any(n => n.Id == $"draft-{suffix}")) suffix++;
        return new ActivityNode($"draft-{suffix}", title, "Draft", ActivityOwner.Draft, $"Draft{suffix}.cs", 0, null, null);
    }
}
