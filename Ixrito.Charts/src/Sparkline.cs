using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SkiaSharp;

namespace Ixrito.Charts;

/// <summary>
/// A compact, axis-less trend line for KPI tiles and table cells — a straight-segment
/// polyline scaled to the element's own size (min..max fills the height), with an optional
/// low-alpha area wash under the line and an optional dot on the final point.
/// </summary>
public class Sparkline : UiElement
{
    /// <summary>The values to plot, in order. Use <see cref="SetValues"/> when rebinding in an ItemTemplate.</summary>
    [Description("The values to plot, in order. Use SetValues when rebinding in an ItemTemplate.")]
    public List<double> Values { get; } = new();
    /// <summary>Line thickness.</summary>
    [Description("Line thickness.")]
    public float StrokeWidth { get; set; } = 1.5f;
    /// <summary>Line color; null follows the theme (Accent).</summary>
    [Description("Line color; null follows the theme (Accent).")]
    public SKColor? Color { get; set; }
    /// <summary>Fills under the line with a translucent wash of the line color.</summary>
    [Description("Fills under the line with a translucent wash of the line color.")]
    public bool ShowArea { get; set; } = true;
    /// <summary>Marks the last value with a dot — the 'now' point of the trend.</summary>
    [Description("Marks the last value with a dot — the 'now' point of the trend.")]
    public bool ShowEndDot { get; set; } = true;

    /// <summary>
    /// This element only decorates, so it is excluded from hit testing.
    /// </summary>
    public Sparkline() => IsHitTestVisible = false;

    /// <summary>Replaces <see cref="Values"/> — for rebinding inside an ItemTemplate.</summary>
    public void SetValues(IEnumerable<double> values) { Values.Clear(); Values.AddRange(values); }

    protected override void OnDraw(SKCanvas canvas)
    {
        // At least two values are needed, because the x spacing divides by Count - 1.
        if (Values.Count < 2 || Bounds.Width <= 4f || Bounds.Height <= 4f) return;
        var theme = Theme.Current;
        var color = !IsEffectivelyEnabled ? theme.Color.TextDisabled : Color ?? theme.Color.Accent;
        double lo = Values.Min(), hi = Values.Max();
        // A flat series is widened by ±1 so the line sits at mid-height, e.g. all 5 maps to 4..6.
        if (hi <= lo) { lo -= 1; hi += 1; }

        // The inset keeps the stroke and end dot inside Bounds. With the default 1.5 stroke, pad
        // is 3 and the dot radius is 2.7.
        float pad = StrokeWidth + (ShowEndDot ? 1.5f : 0.5f);
        var r = new SKRect(Bounds.Left + pad, Bounds.Top + pad, Bounds.Right - pad, Bounds.Bottom - pad);
        var pts = new SKPoint[Values.Count];
        for (int i = 0; i < Values.Count; i++)
            pts[i] = new SKPoint(r.Left + r.Width * i / (Values.Count - 1),
                r.Bottom - (float)((Values[i] - lo) / (hi - lo)) * r.Height);

        using var paint = new SKPaint { IsAntialias = true };
        if (ShowArea)
        {
            // Each point is paired with its foot on r.Bottom so that a triangle strip fills under
            // the line.
            var mesh = new SKPoint[pts.Length * 2];
            for (int i = 0; i < pts.Length; i++)
            {
                mesh[i * 2] = pts[i];
                mesh[i * 2 + 1] = new SKPoint(pts[i].X, r.Bottom);
            }
            var colors = new SKColor[mesh.Length];
            Array.Fill(colors, color.WithAlpha(0x2E));
            canvas.DrawVertices(SKVertexMode.TriangleStrip, mesh, colors, paint);
        }
        paint.Color = color;
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = StrokeWidth;
        paint.StrokeCap = SKStrokeCap.Round;
        paint.StrokeJoin = SKStrokeJoin.Round;
        canvas.DrawPoints(SKPointMode.Polygon, pts, paint);
        if (ShowEndDot)
        {
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawCircle(pts[^1], StrokeWidth + 1.2f, paint);
        }
    }
}
