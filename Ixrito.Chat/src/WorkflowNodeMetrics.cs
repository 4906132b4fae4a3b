using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// The node chip grid's single source of truth for geometry: node size, port placement, and edge paths.
/// One set of numbers is shared by rendering, port hit-testing, and edge hit-testing, so interaction can
/// never disagree with what is drawn.
///
/// Port positions are a PURE FUNCTION of node geometry. They are not saved, not independently movable,
/// and not block inputs.
/// </summary>
public static class WorkflowNodeMetrics
{
    /// <summary>Node chip width in DIPs.</summary>
    public const float NodeWidth = 140f;

    /// <summary>Node chip height in DIPs, BEFORE port-separation growth: <see cref="HeightFor"/> grows it to
    /// <c><see cref="MinPortSeparation"/> × (portCount + 1)</c> when more ports demand it.</summary>
    public const float NodeHeight = 54f;  // DIPs

    /// <summary>Horizontal column pitch in DIPs.</summary>
    public const float ColumnPitch = 152f;  // DIPs

    /// <summary>Node corner radius in DIPs.</summary>
    public const float CornerRadius = 6f;  // DIPs

    /// <summary>Port dot radius DRAWN (3.5) vs the HIT RADIUS (9).</summary>
    public const float PortRadius = 3.5f;  // DIPs — drawn
    public const float PortHitRadius = 9f;  // DIPs — hit test

    /// <summary>Edge stroke hit-test tolerance. An edge is a drag target, not just a renderer.</summary>
    public const float EdgeHitTolerance = 6f;  // DIPs

    /// <summary>Edge drawing widths: unselected 1.5, selected a subtle 2.</summary>
    public const float EdgeStrokeWidth = 1.5f;
    public const float SelectedEdgeStrokeWidth = 2f;

    /// <summary>Arrowhead length in DIPs.</summary>
    public const float ArrowheadLength = 7f;  // DIPs

    /// <summary>Sampling resolution for hit-testing a cubic bezier edge path.</summary>
    public const int EdgeSegments = 24;

    /// <summary>Minimum vertical separation between ports that share a node side: a node with
    /// <em>N</em> ports on one side gets &gt;= <c>22 × (N + 1)</c> DIPs of height.</summary>
    public const float MinPortSeparation = 22f;  // DIPs

    /// <summary>Node height in DIPs for a node drawn with <paramref name="portCount"/> ports on one
    /// side: <see cref="NodeHeight"/>, or <c><see cref="MinPortSeparation"/> × (portCount + 1)</c> when
    /// that is larger.</summary>
    public static float HeightFor(int portCount)
    {
        if (portCount <= 1) return NodeHeight;
        // Worked example: 2 ports give max(54, 22 × 3 = 66) = 66, and 1 port gives 54. The 54 base
        // stays until 2 or more ports need more room.
        return MathF.Max(NodeHeight, MinPortSeparation * (portCount + 1));
    }

    /// <summary>The graph-space node rectangle at <paramref name="position"/>, HEIGHT GROWN BY PORT COUNT so
    /// parallel edges stay distinguishable: the larger of <see cref="HeightFor"/> for
    /// <paramref name="outPortCount"/> and for <paramref name="inPortCount"/>.</summary>
    public static SKRect RectOf(SKPoint position, int outPortCount = 1, int inPortCount = 1)
    {
        // The taller side decides the height, so ports on both sides share one rectangle.
        var height = MathF.Max(HeightFor(outPortCount), HeightFor(inPortCount));
        return SKRect.Create(position.X, position.Y, NodeWidth, height);
    }

    /// <summary>Port centres are a PURE FUNCTION of node geometry + side + index + count. In ports sit on the
    /// left edge, out ports on the right; spacing along a side is height / (count + 1).</summary>
    public static SKPoint PortCentre(
        SKRect rect,
        WorkflowPortSide side,
        int index,
        int count)
    {
        // The index is not range-checked. With count = 2 the centres fall at 1/3 and 2/3 of the
        // height.
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count), "A node with no ports has no port centres.");
        var x = side == WorkflowPortSide.In ? rect.Left : rect.Right;
        // Dividing by count + 1 leaves equal gaps above the first port and below the last. On a
        // 66-tall node with 2 ports the centres are at +22 and +44, matching MinPortSeparation.
        var y = rect.Top + rect.Height * (index + 1) / (count + 1);
        return new SKPoint(x, y);
    }

    /// <summary>Horizontal offset of the cubic's two control points from its endpoints: half the
    /// horizontal span clamped to 40–160 DIPs. Backward (from.X &gt; to.X) edges use at least
    /// 180 plus a quarter of the vertical span, so they loop around rather than cutting through the nodes.</summary>
    public static float ControlOffset(SKPoint from, SKPoint to)
    {
        // Worked example: a span of 100 gives 50, a span of 20 is raised to 40, and a span of 400
        // is capped at 160.
        var offset = Math.Clamp(Math.Abs(to.X - from.X) * 0.5f, 40, 160);
        // Backward edges get at least 180 plus a quarter of the vertical gap. For example, a
        // vertical gap of 200 gives at least 230, which bows the curve outside both nodes.
        return to.X >= from.X ? offset : Math.Max(offset, 180 + Math.Abs(to.Y - from.Y) * 0.25f);
    }

    /// <summary>The cubic bezier from <paramref name="from"/> to <paramref name="to"/> — control points
    /// <c>from + (<see cref="ControlOffset"/>, 0)</c> and <c>to − (<see cref="ControlOffset"/>, 0)</c>:
    /// horizontal tangents, so edges leave and enter ports horizontally (consistent with left/right-side
    /// ports).</summary>
    public static SKPath EdgePath(SKPoint from, SKPoint to)
    {
        var offset = ControlOffset(from, to);
        var path = new SKPath();
        path.MoveTo(from);
        path.CubicTo(new SKPoint(from.X + offset, from.Y), new SKPoint(to.X - offset, to.Y), to);
        return path;
    }

    /// <summary>Samples the same cubic as <see cref="EdgePath"/> into <paramref name="segments"/> straight
    /// sub-segments (<see cref="EdgeSegments"/>, 24, by default) and returns the <c>segments + 1</c> polyline
    /// points. Used by edge hit-testing and by arrowhead placement (its LAST two points bracket the end tangent).</summary>
    public static SKPoint[] EdgePolyline(SKPoint from, SKPoint to, int segments = EdgeSegments)
    {
        // Segments below 1 are raised to 1, which always yields at least the two endpoints.
        segments = Math.Max(1, segments);
        // The control points must match EdgePath exactly, or hit-testing would follow a different
        // curve from the one drawn.
        var offset = ControlOffset(from, to);
        var c1 = new SKPoint(from.X + offset, from.Y);
        var c2 = new SKPoint(to.X - offset, to.Y);
        var points = new SKPoint[segments + 1];
        for (var i = 0; i <= segments; i++)
        {
            var t = i / (float)segments;
            var u = 1 - t;
            points[i] = new SKPoint(
                u * u * u * from.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * to.X,
                u * u * u * from.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * to.Y);
        }
        return points;
    }

    /// <summary>Shortest distance from <paramref name="p"/> to segment <c>a→b</c>, clamped to the
    /// segment (the parameter clamps to [0, 1]). A degenerate segment (a == b) degenerates to point distance.</summary>
    public static float DistanceToSegment(SKPoint a, SKPoint b, SKPoint p)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var lenSq = vx * vx + vy * vy;
        // For near-zero length the projection would divide by zero, so the point distance is used
        // instead.
        if (lenSq <= 1e-6f) return SKPoint.Distance(a, p);
        // The projection parameter is clamped to [0, 1], so a point past an end measures to that
        // endpoint, not to the infinite line.
        var t = Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lenSq, 0, 1);
        return SKPoint.Distance(new SKPoint(a.X + vx * t, a.Y + vy * t), p);
    }

    /// <summary>A <paramref name="screenTolerance"/> in screen units expressed in GRAPH (content) units, so a
    /// positional hit-test holds its screen meaning at any zoom.</summary>
    public static float ToleranceInGraph(float screenTolerance, float zoom) =>
        ZoomPanSurface.ToleranceInContent(screenTolerance, zoom);

    /// <summary>Port hit test (graph space): within <see cref="PortHitRadius"/> (9) SCREEN DPs of
    /// the port CENTRE. A point outside counts as NOT a port hit.</summary>
    public static bool PortHit(SKPoint centre, SKPoint graphPoint, float zoom) =>
        SKPoint.Distance(centre, graphPoint) <= ToleranceInGraph(PortHitRadius, zoom);

    /// <summary>Edge hit test (graph space): within <see cref="EdgeHitTolerance"/> (6) SCREEN
    /// DPs of any segment of the polyline sampled for THIS edge's endpoints.</summary>
    public static bool EdgeHit(ReadOnlySpan<SKPoint> polyline, SKPoint graphPoint, float zoom) =>
        DistanceToPolyline(polyline, graphPoint) <= ToleranceInGraph(EdgeHitTolerance, zoom);

    /// <summary>Shortest distance from <paramref name="p"/> to any segment of <paramref name="polyline"/>
    /// (<see cref="DistanceToSegment"/> per adjacent pair). A one-point polyline is point distance; an empty one
    /// is <see cref="float.MaxValue"/>. The polyline is a SPAN so callers can pass a stack buffer.</summary>
    public static float DistanceToPolyline(ReadOnlySpan<SKPoint> polyline, SKPoint p)
    {
        // MaxValue never passes a tolerance, so an empty polyline is never hit.
        if (polyline.Length == 0) return float.MaxValue;
        if (polyline.Length == 1) return SKPoint.Distance(polyline[0], p);

        var closest = float.MaxValue;
        for (var i = 0; i < polyline.Length - 1; i++)
            closest = Math.Min(closest, DistanceToSegment(polyline[i], polyline[i + 1], p));
        return closest;
    }

    /// <summary>The point halfway along <paramref name="polyline"/>'s length — where an edge's condition
    /// chip sits. An empty polyline yields the default point; a one-point polyline, that point.</summary>
    public static SKPoint PolylineMidpoint(ReadOnlySpan<SKPoint> polyline)
    {
        if (polyline.Length == 0) return default;
        if (polyline.Length == 1) return polyline[0];
        var total = 0f;
        for (var i = 0; i < polyline.Length - 1; i++) total += SKPoint.Distance(polyline[i], polyline[i + 1]);
        var half = total / 2;
        for (var i = 0; i < polyline.Length - 1; i++)
        {
            var length = SKPoint.Distance(polyline[i], polyline[i + 1]);
            if (length >= half && length > 1e-6f)
            {
                var t = half / length;
                return new SKPoint(polyline[i].X + (polyline[i + 1].X - polyline[i].X) * t,
                    polyline[i].Y + (polyline[i + 1].Y - polyline[i].Y) * t);
            }
            half -= length;
        }
        return polyline[^1];
    }

    /// <summary>Arrowhead placement: the true endpoint (last polyline point) plus the unit tangent
    /// <c>(dx, dy)</c> across the LAST segment. A degenerate last segment yields <c>(1, 0)</c>; a polyline of
    /// fewer than two points yields its only point (or the default point) with <c>(1, 0)</c>.</summary>
    public static (SKPoint End, float Dx, float Dy) ArrowheadAt(ReadOnlySpan<SKPoint> polyline)
    {
        if (polyline.Length < 2)
            return (polyline.Length == 1 ? polyline[0] : default, 1, 0);

        var end = polyline[^1];
        var prev = polyline[^2];
        var vx = end.X - prev.X;
        var vy = end.Y - prev.Y;
        var length = MathF.Sqrt(vx * vx + vy * vy);
        // A zero-length last segment would divide by zero, so the tangent falls back to pointing
        // right, matching an edge entering a left-side port.
        return length <= 1e-6f ? (end, 1, 0) : (end, vx / length, vy / length);
    }
}
