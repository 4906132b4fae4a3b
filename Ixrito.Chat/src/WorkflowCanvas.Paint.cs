/*
 * Paints the workflow graph onto the Skia canvas in content coordinates, reading the theme once
 * per frame. Edges are drawn first and nodes second, so a node box covers any line passing under
 * it. The dashed drag preview for a connection being made is drawn last, over both. Stroke widths,
 * arrowheads, dashes and offsets are divided by Zoom so they keep a constant size on screen. When
 * LabelsVisible is false, text is skipped and boxes, ports and lines still draw.
 */
using SkiaSharp;
using Ixrito;

namespace Ixrito.Chat;

public sealed partial class WorkflowCanvas
{
    protected override void DrawContent(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        foreach (WorkflowGraphEdge edge in Graph.Edges)
        {
            DrawEdge(canvas, theme, edge);
        }

        foreach (WorkflowGraphNode node in Graph.Nodes)
        {
            DrawNode(canvas, theme, node);
        }

        DrawConnectInFlight(canvas, theme);
    }

    void DrawEdge(SKCanvas canvas, ThemeData theme, WorkflowGraphEdge edge)
    {
        // The polyline comes from a per-edge cache keyed on both port centres; with fewer than two
        // points there is no segment to aim an arrowhead along, so the edge is skipped.
        SKPoint[] points = Polyline(edge);
        if (points.Length < 2)
        {
            return;
        }

        bool selected = Selection.HasEdge(edge.Id);
        // The colour checks go in priority order: an error beats selection, and selection beats a
        // not-taken edge. For example, a selected edge with an error draws in StatusFail.
        SKColor color = edge.HasError ? theme.Color.StatusFail : selected ? theme.Color.Accent : edge.NotTaken ? theme.Color.Border : theme.Color.TextMuted;
        using SKPaint stroke = new()
        {
            Color = color,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            // Follows `Zoom` the same way a node's outline does, so the line keeps a constant screen width.
            StrokeWidth = (selected ? 2f : 1.5f) / Zoom,
        };
        // The stroke follows EdgePath built from the port centres, while the arrowhead and the
        // chip use the cached polyline built from those same centres.
        using (SKPath path = WorkflowNodeMetrics.EdgePath(Graph.PortCentre(edge.From), Graph.PortCentre(edge.To)))
        {
            canvas.DrawPath(path, stroke);
        }

        (SKPoint tip, float dx, float dy) = WorkflowNodeMetrics.ArrowheadAt(points);
        const float headLength = 7f, headHalf = headLength * 0.42f;
        // The base sits headLength / Zoom back from the tip along (dx, dy), and the two corners
        // are offset along the perpendicular (dy, -dx). At Zoom 2 the base is 3.5 content units
        // back and each corner is 1.47 units off the line, which is 7 and 2.94 on screen.
        float baseX = tip.X - dx * headLength / Zoom, baseY = tip.Y - dy * headLength / Zoom;
        float spreadX = dy * headHalf / Zoom, spreadY = dx * headHalf / Zoom;
        using SKPath head = new();
        head.MoveTo(tip);
        head.LineTo(baseX - spreadX, baseY + spreadY);
        head.LineTo(baseX + spreadX, baseY - spreadY);
        head.Close();
        using SKPaint headPaint = new() { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };
        canvas.DrawPath(head, headPaint);

        if (!string.IsNullOrEmpty(edge.Condition))
        {
            DrawConditionChip(canvas, theme, points, edge.Condition);
        }
    }

    void DrawConditionChip(SKCanvas canvas, ThemeData theme, SKPoint[] points, string text)
    {
        if (!LabelsVisible)
        {
            return;
        }

        // The label is centred horizontally on the polyline's midpoint, with its baseline 4 screen
        // units above it.
        SKPoint mid = WorkflowNodeMetrics.PolylineMidpoint(points);
        using SKFont font = theme.Typography.Font(9.5f);
        float width = font.MeasureText(text);
        // A background-coloured halo stroked under the glyphs rather than a solid pill behind the text.
        using SKPaint haloPaint = new()
        {
            Color = theme.Color.AppBackground,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3f / Zoom,
        };
        using SKPaint text2 = new() { Color = theme.Color.AccentText, IsAntialias = true };
        float x = mid.X - width / 2, y = mid.Y - 4f / Zoom;
        // The halo is drawn first so the text, drawn second at the same spot, stays readable over
        // the edge line.
        canvas.DrawText(text, x, y, font, haloPaint);
        canvas.DrawText(text, x, y, font, text2);
    }

    void DrawNode(SKCanvas canvas, ThemeData theme, WorkflowGraphNode node)
    {
        SKRect rect = WorkflowGraph.RectOf(node);
        bool selected = Selection.HasNode(node.Id);
        // The radius is in content units, so corners scale with zoom while the outline width does
        // not.
        float radius = 6;

        // The fill is drawn before the border so the outline is not covered.
        using (SKPaint fill = new() { Color = theme.Color.Surface, IsAntialias = true })
        {
            canvas.DrawRoundRect(rect, radius, radius, fill);
        }

        using SKPaint border = new()
        {
            Color = node.HasError ? theme.Color.StatusFail : selected ? theme.Color.Accent : RunBorder(theme, node.RunState),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (selected ? 1.8f : 1f) / Zoom,
        };
        canvas.DrawRoundRect(rect, radius, radius, border);

        DrawNodeText(canvas, theme, node, rect);
        DrawPorts(canvas, theme, node, rect);
    }

    void DrawNodeText(SKCanvas canvas, ThemeData theme, WorkflowGraphNode node, SKRect rect)
    {
        if (!LabelsVisible)
        {
            // The node's bordered rect, fill, and ports still draw; only the text is skipped.
            return;
        }

        // The 9-unit inset is applied on both sides, so title and detail are ellipsized to the
        // width minus 18. Baselines sit 14, 30 and 44 units below the top.
        float textLeft = rect.Left + 9f;
        float textWidth = rect.Width - 18f;

        using (SKFont kindFont = theme.Typography.Font(9))
        using (SKPaint kindPaint = new() { Color = node.IsStart ? theme.Color.AccentText : theme.Color.TextMuted, IsAntialias = true })
        {
            canvas.DrawText(KindLabel(node.Kind), textLeft, rect.Top + 14f, kindFont, kindPaint);
        }

        using (SKFont titleFont = theme.Typography.Font(11.5f))
        using (SKPaint titlePaint = new() { Color = theme.Color.Text, IsAntialias = true })
        {
            canvas.DrawText(Ellipsize(node.Title, titleFont, textWidth), textLeft, rect.Top + 30f, titleFont, titlePaint);
        }

        if (!string.IsNullOrEmpty(node.Detail))
        {
            using SKFont detailFont = theme.Typography.MonoFont(9.5f);
            using SKPaint detailPaint = new() { Color = theme.Color.TextMuted, IsAntialias = true };
            canvas.DrawText(Ellipsize(node.Detail, detailFont, textWidth), textLeft, rect.Top + 44f, detailFont, detailPaint);
        }
    }

    void DrawPorts(SKCanvas canvas, ThemeData theme, WorkflowGraphNode node, SKRect rect)
    {
        using SKPaint paint = new() { Color = theme.Color.TextMuted, IsAntialias = true };
        using SKPaint ring = new() { Color = theme.Color.AppBackground, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f / Zoom };

        void Draw(WorkflowPortSide side, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each port is a 3.5-unit dot with a thin background-coloured ring, so adjacent
                // dots stay distinct.
                SKPoint centre = WorkflowNodeMetrics.PortCentre(rect, side, i, Math.Max(1, count));
                canvas.DrawCircle(centre, 3.5f, paint);
                canvas.DrawCircle(centre, 3.5f, ring);
            }
        }

        // Start nodes get no input ports; output ports are drawn for every node.
        if (!node.IsStart)
        {
            Draw(WorkflowPortSide.In, node.InPortCount);
        }

        Draw(WorkflowPortSide.Out, node.OutPortCount);
    }

    void DrawConnectInFlight(SKCanvas canvas, ThemeData theme)
    {
        // Nothing is drawn unless a connect drag is in flight, that is, while _connectFrom holds
        // the output port the press began on.
        if (_connectFrom is not { } from)
        {
            return;
        }

        using SKPath path = WorkflowNodeMetrics.EdgePath(Graph.PortCentre(from), _connectTo);
        using SKPaint stroke = new()
        {
            Color = theme.Color.Accent,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f / Zoom,
            // Dash pattern in content units — same screen-constant reasoning as the node outline width.
            PathEffect = SKPathEffect.CreateDash([6f / Zoom, 4f / Zoom], 0),
        };
        canvas.DrawPath(path, stroke);

        using SKPaint ring = new() { Color = theme.Color.Accent, IsAntialias = true };
        // Every input port that Graph.CanConnect accepts from the drag's source gets a filled
        // accent disc of radius 5.6. It is larger than the 3.5 port dot and covers it, marking the
        // legal drop targets.
        foreach (WorkflowGraphNode node in Graph.Nodes)
        {
            SKRect rect = WorkflowGraph.RectOf(node);
            for (int i = 0; i < node.InPortCount; i++)
            {
                WorkflowPortRef candidate = new(node.Id, WorkflowPortSide.In, i);
                if (Graph.CanConnect(from, candidate, out _))
                {
                    canvas.DrawCircle(WorkflowNodeMetrics.PortCentre(rect, WorkflowPortSide.In, i, Math.Max(1, node.InPortCount)), 5.6f, ring);
                }
            }
        }
    }

    /// <summary>
    /// Any state not listed, Idle included, falls back to the plain border colour.
    /// </summary>
    static SKColor RunBorder(ThemeData theme, WorkflowRunState state) => state switch
    {
        WorkflowRunState.Waiting => theme.Color.StatusNew,
        WorkflowRunState.Running => theme.Color.Accent,
        WorkflowRunState.Failed => theme.Color.StatusFail,
        _ => theme.Color.Border,
    };

    /// <summary>
    /// Any kind not listed, Output included, is labelled "OUTPUT".
    /// </summary>
    static string KindLabel(WorkflowStepKind kind) => kind switch
    {
        WorkflowStepKind.Agent => "AGENT",
        WorkflowStepKind.Tool => "TOOL",
        WorkflowStepKind.Condition => "CONDITION",
        WorkflowStepKind.Approval => "APPROVAL",
        WorkflowStepKind.FanOut => "FAN-OUT",
        WorkflowStepKind.FanIn => "FAN-IN",
        WorkflowStepKind.SetVariable => "SET",
        WorkflowStepKind.SubWorkflow => "SUB-WORKFLOW",
        _ => "OUTPUT",
    };

    /// <summary>Trims <paramref name="text"/> to fit <paramref name="maxWidth"/> with a trailing ellipsis, so a long node title never widens its own rect.</summary>
    static string Ellipsize(string text, SKFont font, float maxWidth)
    {
        // Null, empty or already-fitting text is returned unchanged, without trimming.
        if (string.IsNullOrEmpty(text) || font.MeasureText(text) <= maxWidth)
        {
            return text;
        }

        // The method tries ever shorter prefixes plus an ellipsis, measuring each one, so a long
        // title costs one measurement per dropped character. For example, "Summarise" that is too
        // wide tries "Summaris…", then "Summari…", and so on.
        for (int length = text.Length - 1; length > 0; length--)
        {
            string candidate = text[..length] + "…";
            if (font.MeasureText(candidate) <= maxWidth)
            {
                return candidate;
            }
        }

        // This is reached only when even one character plus the ellipsis is wider than maxWidth.
        return "…";
    }
}
