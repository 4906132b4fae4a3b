using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Ixrito.Reveal;

/// <summary>
/// A whole diagram drawing itself: staggered node frames in reading order,
/// then each connection tracing its path from its first endpoint, then the
/// content fades in.
/// </summary>
public sealed class GraphReveal : UiElement
{
    /// <summary>Per-node pen-trace duration.</summary>
    public const float NodeSeconds = 0.9f;

    /// <summary>Gap between successive node starts.</summary>
    public const float NodeStaggerSeconds = 0.12f;

    /// <summary>
    /// Quiet between all nodes committing and the first edge starting —
    /// readers see the blocks land before lines trace between them.
    /// </summary>
    public const float PhaseGapSeconds = 0.25f;

    /// <summary>How long an edge takes to trace from its first endpoint.</summary>
    public const float EdgeSeconds = 0.6f;

    /// <summary>Gap between successive edge starts.</summary>
    public const float EdgeStaggerSeconds = 0.1f;

    /// <summary>Quiet after everything is drawn before content types in.</summary>
    public const float FrameHoldSeconds = 0.45f;

    /// <summary>How long captions and viewport tagging take to resolve.</summary>
    public const float ContentSeconds = 0.7f;

    /// <summary>Seconds elapsed in the current run.</summary>
    public float Elapsed { get; private set; }

    /// <summary>Whether the reveal is still running.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>The nodes being revealed, in reading order.</summary>
    public IReadOnlyList<RevealNode> Nodes => _nodes;

    /// <summary>The edges being revealed, in drawing order.</summary>
    public IReadOnlyList<RevealEdge> Edges => _edges;

    /// <summary>When the last node's trace finishes — where edges may begin.</summary>
    public float NodesDone => RevealGates.StaggeredEnd(
        0f, _nodes.Count, NodeStaggerSeconds, NodeSeconds);

    /// <summary>Everything drawn — where content types in.</summary>
    public float EdgesDone
    {
        get
        {
            // With no edges the edge phase adds nothing, so content timing hangs directly off the
            // node phase and no gap is inserted.
            if (_edges.Count == 0)
            {
                return NodesDone;
            }

            // The gap only separates two phases; with no nodes edges start at zero instead of
            // waiting 0.25 seconds after nothing.
            float gap = _nodes.Count == 0 ? 0f : PhaseGapSeconds;
            // Example: 3 nodes end at 2 * 0.12 + 0.9 = 1.14; with 4 edges this returns 1.14 + 0.25
            // + 3 * 0.1 + 0.6 = 2.29.
            return RevealGates.StaggeredEnd(
                NodesDone + gap, _edges.Count, EdgeStaggerSeconds, EdgeSeconds);
        }
    }

    /// <summary>When captions and viewport tagging start appearing.</summary>
    public float ContentStart => EdgesDone + FrameHoldSeconds;

    /// <summary>When captions and viewport tagging finish appearing.</summary>
    public float ContentDone => ContentStart + ContentSeconds;

    /// <summary>Total run length in seconds.</summary>
    public float Duration => _nodes.Count == 0 && _edges.Count == 0 ? 0f : ContentDone;

    /// <summary>
    /// How far through the run the reveal is, zero at the start and one at the
    /// end.
    /// </summary>
    public float Progress =>
        Duration <= 0f ? 1f : System.Math.Clamp(Elapsed / Duration, 0f, 1f);

    /// <summary>How far node <paramref name="index"/> has traced, zero to one.</summary>
    public float NodeProgress(int index)
    {
        // Out-of-range indexes read as untraced rather than throwing, so painters can ask freely.
        return index < 0 || index >= _nodes.Count
            ? 0f
            : RevealGates.Phase(
                Elapsed, RevealGates.StaggeredStart(0f, index, NodeStaggerSeconds), NodeSeconds);
    }

    /// <summary>How far edge <paramref name="index"/> has traced, zero to one.</summary>
    public float EdgeProgress(int index)
    {
        if (index < 0 || index >= _edges.Count)
        {
            return 0f;
        }

        // Must match the start used in EdgesDone, or edges would finish after content begins
        // fading in.
        float phaseStart = NodesDone + (_nodes.Count == 0 ? 0f : PhaseGapSeconds);
        return RevealGates.Phase(
            Elapsed, RevealGates.StaggeredStart(phaseStart, index, EdgeStaggerSeconds), EdgeSeconds);
    }

    /// <summary>
    /// Whether edge <paramref name="index"/> has finished tracing, i.e. its
    /// <see cref="EdgeProgress"/> has reached one.
    /// </summary>
    public bool EdgeArrived(int index)
    {
        return EdgeProgress(index) >= 1f;
    }

    /// <summary>
    /// Whether edge <paramref name="id"/> has arrived. An edge the reveal
    /// isn't drawing counts as arrived, so emphasis layered over it never
    /// waits on a trace that isn't coming.
    /// </summary>
    public bool EdgeArrivedById(string id)
    {
        // Linear scan by id; edges are matched by ordinal string equality, as in the id set.
        for (int index = 0; index < _edges.Count; index++)
        {
            if (_edges[index].Id == id)
            {
                return EdgeArrived(index);
            }
        }

        // Unknown ids count as arrived, so overlays on edges outside this run draw at once.
        return true;
    }

    /// <summary>
    /// How opaque the captions are — see <see cref="RevealGates.ContentOpacity"/>.
    /// </summary>
    public float ContentOpacity =>
        RevealGates.ContentOpacity(Elapsed, Duration, ContentStart, ContentSeconds);

    /// <summary>
    /// How opaque the lines being traced are — see
    /// <see cref="RevealGates.LineOpacity"/>.
    /// </summary>
    public float LineOpacity =>
        RevealGates.LineOpacity(Elapsed, Duration, ContentDone);

    /// <summary>
    /// How opaque the viewport tagging is — off until node and edge tracing
    /// complete (see <see cref="RevealGates.ChromeOpacity"/>).
    /// </summary>
    public float ChromeOpacity =>
        RevealGates.ChromeOpacity(Elapsed, Duration, ContentStart);

    /// <summary>
    /// Whether the canvas should leave node <paramref name="id"/> out of the
    /// frame pass and let this control draw its tracing instead.
    /// </summary>
    public bool IsRevealingNode(string id) => IsRunning && _nodeIds.Contains(id);

    /// <summary>
    /// Whether the canvas should leave edge <paramref name="id"/> out of the
    /// line pass and let this control draw its tracing instead.
    /// </summary>
    public bool IsRevealingEdge(string id) => IsRunning && _edgeIds.Contains(id);

    /// <summary>
    /// Start a reveal of these laid-out nodes and edges, replacing any run in
    /// flight. An empty pair leaves nothing to show and reports not running.
    /// </summary>
    public void Begin(IEnumerable<RevealNode> nodes, IEnumerable<RevealEdge> edges)
    {
        // Both inputs are validated before anything is cleared, so a null argument leaves the run
        // in flight untouched.
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);
        _nodes.Clear();
        _nodeIds.Clear();
        foreach (RevealNode node in nodes)
        {
            // Zero-size rects are dropped because they have no outline to trace; Add returning
            // false skips a repeated id, keeping the first.
            if (node.Rect.Width > 0f && node.Rect.Height > 0f && _nodeIds.Add(node.Id))
            {
                _nodes.Add(node);
            }
        }

        _edges.Clear();
        _edgeIds.Clear();
        foreach (RevealEdge edge in edges)
        {
            // A path needs at least two points to have a segment; duplicate ids keep only the
            // first edge.
            if (edge.Polyline.Count >= 2 && _edgeIds.Add(edge.Id))
            {
                _edges.Add(edge);
            }
        }

        Elapsed = 0f;
        // When every item was filtered out the run never starts, and Duration reads zero so gates
        // show content at once.
        IsRunning = _nodes.Count > 0 || _edges.Count > 0;
    }

    /// <summary>
    /// Swap in new node and edge geometry for the same ids, in the same order,
    /// without touching the elapsed clock. Returns false and changes nothing
    /// when the ids don't match the run in flight.
    /// </summary>
    public bool Reaim(IReadOnlyList<RevealNode> nodes, IReadOnlyList<RevealEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);
        // Counts are compared first so the index loops below never read past either list.
        if (nodes.Count != _nodes.Count || edges.Count != _edges.Count)
        {
            return false;
        }

        for (int index = 0; index < nodes.Count; index++)
        {
            // Order matters as well as membership: progress is looked up by index, so a reordered
            // list would hand one item another's timing.
            if (nodes[index].Id != _nodes[index].Id)
            {
                return false;
            }
        }

        for (int index = 0; index < edges.Count; index++)
        {
            if (edges[index].Id != _edges[index].Id)
            {
                return false;
            }
        }

        // Only geometry changes; the id sets stay valid because the ids were just proven equal
        // position by position.
        _nodes.Clear();
        _nodes.AddRange(nodes);
        _edges.Clear();
        _edges.AddRange(edges);
        return true;
    }

    /// <summary>
    /// Stop the reveal early. The next <see cref="Begin"/> starts fresh either
    /// way; this only lets a caller tell whether paint is still pending.
    /// </summary>
    public void Cancel()
    {
        _nodes.Clear();
        _nodeIds.Clear();
        _edges.Clear();
        _edgeIds.Clear();
        // Clearing the lists makes Duration zero, so opacity gates report the finished look
        // immediately.
        Elapsed = 0f;
        IsRunning = false;
    }

    /// <inheritdoc />
    public override void Update(float deltaSeconds)
    {
        base.Update(deltaSeconds);
        if (!IsRunning)
        {
            return;
        }

        // Elapsed is clamped to Duration so progress values and gates land exactly on their final
        // state.
        Elapsed += deltaSeconds;
        if (Elapsed >= Duration)
        {
            Elapsed = Duration;
            IsRunning = false;
        }
    }

    /// <summary>
    /// The segments of node <paramref name="index"/>'s outline traced as far
    /// as <paramref name="progress"/> — what a revealing node paints in place
    /// of its normal frame.
    /// </summary>
    public IReadOnlyList<(SKPoint From, SKPoint To)> NodeOutline(int index, float progress)
    {
        return index < 0 || index >= _nodes.Count
            ? []
            : PenTrace.TraceFrame(_nodes[index].Rect, progress, Stroke.CornerRadius);
    }

    /// <summary>
    /// The segments of edge <paramref name="index"/>'s path traced as far as
    /// <paramref name="progress"/>, starting at its first endpoint.
    /// </summary>
    public IReadOnlyList<(SKPoint From, SKPoint To)> EdgeTrace(int index, float progress)
    {
        return index < 0 || index >= _edges.Count
            ? []
            : PenTrace.TracePath(_edges[index].Polyline, progress);
    }

    /// <summary>
    /// Draw whatever has traced so far, nodes then edges, with one stroke
    /// shared across every segment.
    /// </summary>
    public void DrawInto(SKCanvas canvas)
    {
        if (_nodes.Count == 0 && _edges.Count == 0)
        {
            return;
        }

        // One paint serves every segment; it is disposed when the method returns.
        using var stroke = Stroke.Configure(new SKPaint(), LineOpacity);
        for (int index = 0; index < _nodes.Count; index++)
        {
            float progress = NodeProgress(index);
            // Items not yet started are skipped so no zero-length round caps appear as dots.
            if (progress <= 0f)
            {
                continue;
            }

            foreach ((SKPoint from, SKPoint to) in NodeOutline(index, progress))
            {
                canvas.DrawLine(from, to, stroke);
            }
        }

        for (int index = 0; index < _edges.Count; index++)
        {
            float progress = EdgeProgress(index);
            if (progress <= 0f)
            {
                continue;
            }

            foreach ((SKPoint from, SKPoint to) in EdgeTrace(index, progress))
            {
                canvas.DrawLine(from, to, stroke);
            }
        }
    }

    /// <inheritdoc />
    protected override void OnDraw(SKCanvas canvas) => DrawInto(canvas);
    /// <summary>The stroke the tracing is drawn with — nodes and edges alike.</summary>
    public RevealStroke Stroke { get; } = new();
    private readonly List<RevealNode> _nodes = new();
    private readonly List<RevealEdge> _edges = new();
    private readonly HashSet<string> _nodeIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _edgeIds = new(StringComparer.Ordinal);
}
