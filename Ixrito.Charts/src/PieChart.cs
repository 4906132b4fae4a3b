using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SkiaSharp;

namespace Ixrito.Charts;

/// <summary>
/// A pie (or donut, with <see cref="InnerRadius"/>) chart of the first <see cref="ChartBase.Series"/>'s
/// points — slices sweep in on open, labeled in the legend by their point label, with
/// optional percentage labels just outside the arcs and pointer inspect on the slice under
/// the cursor. The donut hole is transparent (a layer clear), so it shows the panel behind
/// the chart.
/// </summary>
public class PieChart : ChartBase
{
    /// <summary>Hole size as a fraction of the pie radius (0 = solid pie, 0.6 = donut). The hole is truly transparent, not painted over.</summary>
    [Description("Hole size as a fraction of the pie radius (0 = solid pie, 0.6 = donut). The hole is truly transparent, not painted over.")]
    public float InnerRadius { get; set; } = 0f;
    /// <summary>Draws each slice's percentage just outside its arc (slices under ~4% stay unlabeled).</summary>
    [Description("Draws each slice's percentage just outside its arc (slices under ~4% stay unlabeled).")]
    public bool ShowPercentLabels { get; set; } = true;

    /// <summary>
    /// Only the first series is used, and points with Y &lt;= 0 are dropped. Slice indices, colors
    /// and legend entries all refer to this filtered list.
    /// </summary>
    List<ChartPoint> Slices() =>
        Series.Count == 0 ? new List<ChartPoint>() : Series[0].Points.Where(p => p.Y > 0).ToList();

    protected override IEnumerable<(string Label, SKColor Color)> LegendEntries()
    {
        var slices = Slices();
        for (int i = 0; i < slices.Count; i++)
            yield return (slices[i].Label ?? FormatValue(slices[i].Y), SliceColor(i));
    }

    SKColor SliceColor(int index)
    {
        var palette = Palette;
        // A null or empty Palette falls back to the shared ChartPalette cycle.
        return palette is { Count: > 0 } ? palette[index % palette.Count] : ChartPalette.Color(index);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        var slices = Slices();
        double total = slices.Sum(p => p.Y);
        if (slices.Count == 0 || total <= 0)
        {
            DrawNoData(canvas);
            return;
        }

        float legendH = MeasureLegendHeight(Bounds.Width);
        float labelBand = ShowPercentLabels ? FontSize * theme.Typography.FontScale + 8f : 4f;
        var full = new SKRect(Bounds.Left, Bounds.Top, Bounds.Right, Bounds.Bottom - legendH);
        // The radius leaves room for the percent-label band outside the arcs.
        float radius = Math.Min(full.Width, full.Height) / 2f - labelBand - 4f;
        if (radius <= 0f) return;

        var center = new SKPoint(full.MidX, full.MidY);
        var arcRect = SKRect.Create(center.X - radius, center.Y - radius, radius * 2f, radius * 2f);

        using var paint = new SKPaint { IsAntialias = true };
        using var font = theme.Typography.Font(FontSize);

        float progress = EntranceProgress;
        // The clamp to 0.9 always leaves a visible ring.
        float innerR = Math.Clamp(InnerRadius, 0f, 0.9f) * radius;

        // Slices + (optional) donut punch-out inside one layer, so the punch clears only
        // the slices and shows the painted background through.
        var layerBounds = SKRect.Create(center.X - radius - 1f, center.Y - radius - 1f, radius * 2f + 2f, radius * 2f + 2f);
        // The Clear blend only erases within this layer, so the hole removes slice pixels without
        // wiping what was drawn beneath the chart.
        canvas.SaveLayer(layerBounds, null);
        double acc = 0;
        for (int i = 0; i < slices.Count; i++)
        {
            // Both start and sweep scale with progress, so the whole pie grows clockwise from the
            // top. At progress 0.5 it fills a half circle.
            float start = -90f + (float)(acc / total) * 360f * progress;
            float sweep = (float)(slices[i].Y / total) * 360f * progress;
            paint.Color = enabled ? SliceColor(i) : Animation.Lerp(theme.Color.ControlDisabled, theme.Color.TextDisabled, (float)i / slices.Count);
            canvas.DrawArc(arcRect, start, sweep, useCenter: true, paint);
            acc += slices[i].Y;
        }
        if (innerR > 0f)
        {
            paint.BlendMode = SKBlendMode.Clear;
            canvas.DrawCircle(center, innerR, paint);
            paint.BlendMode = SKBlendMode.SrcOver;
        }
        canvas.Restore();

        // Percent labels, once the sweep is done (they'd overlap mid-animation).
        if (ShowPercentLabels && progress >= 1f)
        {
            paint.Color = enabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
            double pa = 0;
            foreach (var slice in slices)
            {
                double frac = slice.Y / total;
                // This is the mid-angle of the slice in radians, from the final layout. pa
                // advances before the skip so that later slices stay placed correctly.
                float mid0 = (-90f + (float)(pa + slice.Y / 2) / (float)total * 360f) * (float)Math.PI / 180f;
                pa += slice.Y;
                if (frac < 0.04) continue;
                float lx = center.X + MathF.Cos(mid0) * (radius + 6f);
                float ly = center.Y + MathF.Sin(mid0) * (radius + 6f);
                // Labels on the right are left-aligned and labels on the left right-aligned.
                // Within about 17° of vertical (|cos| ≤ 0.3) they are centered.
                var align = MathF.Cos(mid0) > 0.3f ? SKTextAlign.Left : MathF.Cos(mid0) < -0.3f ? SKTextAlign.Right : SKTextAlign.Center;
                float baseY = ly - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
                canvas.DrawText($"{frac * 100:0.#}%", lx, baseY, align, font, paint);
            }
        }

        DrawLegend(canvas, SKRect.Create(Bounds.Left + 10f, Bounds.Bottom - legendH, Bounds.Width - 20f, legendH));

        // Pointer inspect: the slice under the cursor (angle + radial membership).
        if (enabled && InspectPosition is { } ip)
        {
            float dx = ip.X - center.X, dy = ip.Y - center.Y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            // Pointers inside the donut hole or outside the pie get no readout.
            if (dist >= innerR && dist <= radius)
            {
                // The angle is rotated so that 0 is at the top, matching the -90° slice start, and
                // wrapped into 0..360. A pointer straight above gives atan2 = -90, which becomes
                // 0.
                float ang = (MathF.Atan2(dy, dx) * 180f / (float)Math.PI + 90f + 360f) % 360f;
                double a = 0;
                for (int i = 0; i < slices.Count; i++)
                {
                    // Hit angles use the full 360°, not progress, so inspection follows the final
                    // layout even mid-animation.
                    float s0 = (float)(a / total) * 360f;
                    float s1 = (float)((a + slices[i].Y) / total) * 360f;
                    a += slices[i].Y;
                    if (ang < s0 || ang >= s1) continue;
                    paint.Style = SKPaintStyle.Stroke;
                    paint.StrokeWidth = 2.5f;
                    paint.Color = theme.Color.Text.WithAlpha(0xA0);
                    canvas.DrawArc(arcRect, s0 - 90f, s1 - s0, true, paint);
                    paint.Style = SKPaintStyle.Fill;
                    double pct = slices[i].Y / total;
                    DrawReadout(canvas, ip, slices[i].Label ?? $"Slice {i + 1}",
                        (SliceColor(i), $"{FormatValue(slices[i].Y)}  ({pct * 100:0.#}%)"));
                    break;
                }
            }
        }
    }
}
