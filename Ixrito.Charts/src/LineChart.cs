/*
 * Draws a multi-series line chart from the non-empty series. It measures the data extents, lays
 * out a plot rectangle that leaves room for y labels, x labels and the legend, and maps data to
 * pixels through the local ToX/ToY helpers. Gridlines and labels are drawn first, then the series
 * under a clip that widens with the entrance progress, then the legend, and last the pointer
 * readout on top. A single SKPaint is reused throughout, so each step sets the style, color and
 * width it needs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using SkiaSharp;

namespace Ixrito.Charts;

/// <summary>
/// A multi-series line chart over numeric x: point markers, an optional straight-segment
/// area wash, a draw-on entrance, and pointer inspection (column-snap readout across all
/// series).
/// </summary>
public class LineChart : ChartBase
{
    /// <summary>Line thickness.</summary>
    [Description("Line thickness.")]
    public float StrokeWidth { get; set; } = 2f;
    /// <summary>Draws a dot at every data point (auto-hidden above 48 points per series to keep dense lines clean).</summary>
    [Description("Draws a dot at every data point (auto-hidden above 48 points per series to keep dense lines clean).")]
    public bool ShowMarkers { get; set; } = true;
    /// <summary>Fills the area between each line and the bottom of the plot with a translucent wash of the series color.</summary>
    [Description("Fills the area between each line and the bottom of the plot with a translucent wash of the series color.")]
    public bool ShowArea { get; set; }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        // Series with no points are dropped here, so every later step can assume at least one
        // point per series.
        var series = Series.Where(s => s.Points.Count > 0).ToList();
        if (series.Count == 0)
        {
            DrawNoData(canvas);
            return;
        }

        using var font = theme.Typography.Font(FontSize);
        using var paint = new SKPaint { IsAntialias = true };

        // Each bound starts at the opposite extreme, so the first point replaces it; at least one
        // point exists by this line.
        double yLo = double.MaxValue, yHi = double.MinValue, xLo = double.MaxValue, xHi = double.MinValue;
        foreach (var s in series)
            foreach (var p in s.Points)
            {
                yLo = Math.Min(yLo, p.Y); yHi = Math.Max(yHi, p.Y);
                xLo = Math.Min(xLo, p.X); xHi = Math.Max(xHi, p.X);
            }
        var (yMin, yMax, yStep) = NiceScale(yLo, yHi, 5, ShowArea);
        // When every point shares one x, the span is zero and ToX would divide by zero. Widening
        // by 0.5 on each side gives a span of 1, so a lone x of 3 becomes 2.5..3.5 and is drawn
        // centered.
        if (xHi <= xLo) { xLo -= 0.5; xHi += 0.5; }

        float yLabelW = 0f;
        // The extra half step absorbs floating-point drift from repeated addition, so the top tick
        // is not skipped when v lands just above yMax. The widest tick label, plus 10px, sets the
        // left margin.
        for (double v = yMin; v <= yMax + yStep / 2; v += yStep)
            yLabelW = Math.Max(yLabelW, font.MeasureText(FormatValue(v)));
        yLabelW += 10f;

        float xLabelH = FontSize * theme.Typography.FontScale + 8f;
        float legendH = MeasureLegendHeight(Bounds.Width - yLabelW);
        var plot = new SKRect(Bounds.Left + yLabelW, Bounds.Top + 8f,
            Bounds.Right - 10f, Bounds.Bottom - legendH - xLabelH);
        // A plot too small to draw returns before the gridlines, series and legend are drawn.
        if (plot.Width <= 0f || plot.Height <= 0f) return;

        float ToX(double x) => plot.Left + (float)((x - xLo) / (xHi - xLo)) * plot.Width;
        // Screen y grows downward, so yMin maps to the plot's bottom edge and yMax to its top.
        float ToY(double y) => plot.Bottom - (float)((y - yMin) / (yMax - yMin)) * plot.Height;

        var tickColor = enabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
        for (double v = yMin; v <= yMax + yStep / 2; v += yStep)
        {
            float y = ToY(v);
            paint.Color = theme.Color.Border.WithAlpha(0x50);
            paint.StrokeWidth = 1f;
            canvas.DrawLine(plot.Left, y, plot.Right, y, paint);
            paint.Color = tickColor;
            // Ascent is negative in Skia, so subtracting half of (Ascent + Descent) centers the
            // label vertically on the gridline.
            canvas.DrawText(FormatValue(v), plot.Left - 6f, y - (font.Metrics.Ascent + font.Metrics.Descent) / 2f,
                SKTextAlign.Right, font, paint);
        }

        // X labels: category labels when the deepest series carries them, else numbers.
        var refSeries = series.OrderByDescending(s => s.Points.Count).First();
        float baseY = plot.Bottom + xLabelH / 2f + 2f - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        paint.Color = tickColor;
        if (refSeries.Points.Any(p => p.Label != null))
        {
            float maxW = refSeries.Points.Max(p => font.MeasureText(p.Label ?? ""));
            // The stride thins labels so they do not collide. With 20 points, a widest label of
            // 40px and a 300px plot, 20 × 54 / 300 = 3.6 rounds up to 4, so every fourth label is
            // drawn.
            int stride = Math.Max(1, (int)Math.Ceiling(refSeries.Points.Count * (maxW + 14f) / plot.Width));
            for (int i = 0; i < refSeries.Points.Count; i += stride)
            {
                var p = refSeries.Points[i];
                if (p.Label != null) canvas.DrawText(p.Label, ToX(p.X), baseY, SKTextAlign.Center, font, paint);
            }
        }
        else
        {
            var (xMin, xMax, xStep) = NiceScale(xLo, xHi, 6, false);
            // Ticks are limited to the data's own x range, so no label falls beyond the plot
            // edges.
            for (double v = Math.Max(xMin, xLo); v <= Math.Min(xMax, xHi) + xStep / 2; v += xStep)
                canvas.DrawText(FormatValue(v), ToX(v), baseY, SKTextAlign.Center, font, paint);
        }

        // Series, clipped to the sweep progress so the lines draw on.
        float progress = EntranceProgress;
        canvas.Save();
        // The clip grows from the left edge with progress. The extra StrokeWidth keeps the round
        // caps at the right end from being cut once progress reaches 1.
        canvas.ClipRect(SKRect.Create(plot.Left, Bounds.Top, plot.Width * progress + StrokeWidth, Bounds.Height));
        for (int i = 0; i < series.Count; i++)
        {
            // IndexOf searches the full Series list, so a series keeps its palette color even when
            // empty series before it were dropped.
            var color = enabled ? SeriesColor(Series.IndexOf(series[i])) : theme.Color.TextDisabled;
            var pts = series[i].Points.Select(p => new SKPoint(ToX(p.X), ToY(p.Y))).ToArray();
            if (ShowArea && pts.Length >= 2)
            {
                // Vertices alternate between a line point and the point straight below it on the
                // plot bottom, so the triangle strip fills the area under each straight segment.
                var mesh = new SKPoint[pts.Length * 2];
                for (int k = 0; k < pts.Length; k++)
                {
                    mesh[k * 2] = pts[k];
                    mesh[k * 2 + 1] = new SKPoint(pts[k].X, plot.Bottom);
                }
                var colors = new SKColor[mesh.Length];
                Array.Fill(colors, color.WithAlpha(0x30));
                paint.Style = SKPaintStyle.Fill;
                canvas.DrawVertices(SKVertexMode.TriangleStrip, mesh, colors, paint);
            }
            paint.Color = color;
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = StrokeWidth;
            paint.StrokeCap = SKStrokeCap.Round;
            paint.StrokeJoin = SKStrokeJoin.Round;
            if (pts.Length >= 2) canvas.DrawPoints(SKPointMode.Polygon, pts, paint);
            paint.Style = SKPaintStyle.Fill;
            // Markers are skipped for any series with more than 48 points.
            if (ShowMarkers && pts.Length <= 48)
                foreach (var pt in pts) canvas.DrawCircle(pt, StrokeWidth + 1.2f, paint);
        }
        canvas.Restore();

        DrawLegend(canvas, SKRect.Create(plot.Left, Bounds.Bottom - legendH, plot.Width, legendH));

        // Pointer inspect: snap to the nearest column across all series.
        if (enabled && InspectPosition is { } ip && ip.X >= plot.Left && ip.X <= plot.Right)
        {
            // This reverses ToX to find the data x under the pointer.
            double dataX = xLo + (ip.X - plot.Left) / plot.Width * (xHi - xLo);
            var entries = new System.Collections.Generic.List<(SKColor? Color, string Text)>();
            string? title = null;
            float bestX = ip.X;
            float bestDist = float.MaxValue;
            foreach (var s in series)
            {
                // Each series contributes its point nearest in x. On ties, the stable sort keeps
                // the earlier point.
                var p = s.Points.OrderBy(pt => Math.Abs(pt.X - dataX)).First();
                float px = ToX(p.X);
                var color = SeriesColor(Series.IndexOf(s));
                paint.Color = color;
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = 2f;
                canvas.DrawCircle(px, ToY(p.Y), StrokeWidth + 2.5f, paint);
                paint.Style = SKPaintStyle.Fill;
                entries.Add((color, (s.Name.Length > 0 ? s.Name + ": " : "") + FormatValue(p.Y)));
                float dist = Math.Abs(px - ip.X);
                // The guide line and title follow the series whose nearest point is closest on
                // screen; on ties, the earlier series wins.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestX = px;
                    title = p.Label ?? FormatValue(p.X);
                }
            }
            paint.Color = theme.Color.TextMuted.WithAlpha(0x8C);
            paint.StrokeWidth = 1f;
            canvas.DrawLine(bestX, plot.Top, bestX, plot.Bottom, paint);
            DrawReadout(canvas, ip, title, entries);
        }
    }
}
