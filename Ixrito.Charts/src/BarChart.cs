using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SkiaSharp;

namespace Ixrito.Charts;

/// <summary>
/// A grouped bar chart over categories: the i-th point of every series shares the i-th
/// category slot, side by side, named by the first label found at that index. Bars rise
/// from (or hang below) the zero line on a nice y scale with gridlines, grow in on open, and
/// the slot under the pointer is highlighted with a readout of every series' value.
/// </summary>
public class BarChart : ChartBase
{
    /// <summary>Fraction of a category slot the bar group fills (the rest is the gap between groups).</summary>
    [Description("Fraction of a category slot the bar group fills (the rest is the gap between groups).")]
    public float GroupFill { get; set; } = 0.7f;
    /// <summary>Corner radius of the bar ends away from the zero line.</summary>
    [Description("Corner radius of the bar ends away from the zero line.")]
    public float BarRadius { get; set; } = 3f;

    /// <summary>The label of category slot <paramref name="index"/>: the first series' label there, else its number.</summary>
    string SlotLabel(int index)
    {
        foreach (var s in Series)
            if (index < s.Points.Count && s.Points[index].Label is { } label) return label;
        return (index + 1).ToString();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        int slots = Series.Count == 0 ? 0 : Series.Max(s => s.Points.Count);
        if (slots == 0)
        {
            DrawNoData(canvas);
            return;
        }

        using var font = theme.Typography.Font(FontSize);
        using var paint = new SKPaint { IsAntialias = true };

        double lo = 0, hi = 0;
        foreach (var s in Series)
            foreach (var p in s.Points)
            {
                lo = Math.Min(lo, p.Y); hi = Math.Max(hi, p.Y);
            }
        var (yMin, yMax, yStep) = NiceScale(lo, hi, 5, true);

        float yLabelW = 0f;
        for (double v = yMin; v <= yMax + yStep / 2; v += yStep)
            yLabelW = Math.Max(yLabelW, font.MeasureText(FormatValue(v)));
        yLabelW += 10f;

        float xLabelH = FontSize * theme.Typography.FontScale + 8f;
        float legendH = MeasureLegendHeight(Bounds.Width - yLabelW);
        var plot = new SKRect(Bounds.Left + yLabelW, Bounds.Top + 8f,
            Bounds.Right - 10f, Bounds.Bottom - legendH - xLabelH);
        if (plot.Width <= 0f || plot.Height <= 0f) return;

        float ToY(double y) => plot.Bottom - (float)((y - yMin) / (yMax - yMin)) * plot.Height;
        float slotW = plot.Width / slots;

        var tickColor = enabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
        paint.StrokeWidth = 1f;
        for (double v = yMin; v <= yMax + yStep / 2; v += yStep)
        {
            float y = ToY(v);
            paint.Color = theme.Color.Border.WithAlpha(0x50);
            canvas.DrawLine(plot.Left, y, plot.Right, y, paint);
            paint.Color = tickColor;
            canvas.DrawText(FormatValue(v), plot.Left - 6f, y - (font.Metrics.Ascent + font.Metrics.Descent) / 2f,
                SKTextAlign.Right, font, paint);
        }

        // Slot under the pointer, highlighted behind the bars.
        int hot = -1;
        if (enabled && InspectPosition is { } hp && plot.Contains(hp))
            hot = Math.Clamp((int)((hp.X - plot.Left) / slotW), 0, slots - 1);
        if (hot >= 0)
        {
            paint.Color = theme.Color.Text.WithAlpha(0x14);
            canvas.DrawRect(SKRect.Create(plot.Left + hot * slotW, plot.Top, slotW, plot.Height), paint);
        }

        // Category labels, every stride-th one so that they never overlap, each elided to its room.
        float maxW = Enumerable.Range(0, slots).Max(i => font.MeasureText(SlotLabel(i)));
        int stride = Math.Max(1, (int)Math.Ceiling(slots * (Math.Min(maxW, 120f) + 10f) / plot.Width));
        float baseY = plot.Bottom + xLabelH / 2f + 2f - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        paint.Color = tickColor;
        for (int i = 0; i < slots; i += stride)
            canvas.DrawText(TextElide.Fit(SlotLabel(i), font, slotW * stride - 6f),
                plot.Left + (i + 0.5f) * slotW, baseY, SKTextAlign.Center, font, paint);

        // Bars grow out of the zero line with the entrance sweep.
        float progress = EntranceProgress;
        float zeroY = ToY(Math.Clamp(0, yMin, yMax));
        float groupW = slotW * Math.Clamp(GroupFill, 0.1f, 1f);
        float barGap = Series.Count > 1 ? Math.Min(2f, groupW / Series.Count / 4f) : 0f;
        float barW = (groupW - barGap * (Series.Count - 1)) / Series.Count;
        for (int si = 0; si < Series.Count; si++)
        {
            paint.Color = enabled ? SeriesColor(si) : theme.Color.TextDisabled;
            var points = Series[si].Points;
            for (int i = 0; i < points.Count; i++)
            {
                float x = plot.Left + i * slotW + (slotW - groupW) / 2f + si * (barW + barGap);
                float y = zeroY + (ToY(points[i].Y) - zeroY) * progress;
                if (Math.Abs(y - zeroY) < 0.5f) continue;
                var bar = new SKRect(x, Math.Min(y, zeroY), x + barW, Math.Max(y, zeroY));
                float r = Math.Min(BarRadius, Math.Min(bar.Width / 2f, bar.Height));
                // Rounded only at the end away from the zero line.
                using var rr = new SKRoundRect();
                var radii = new SKPoint(r, r);
                rr.SetRectRadii(bar, y < zeroY
                    ? [radii, radii, SKPoint.Empty, SKPoint.Empty]
                    : [SKPoint.Empty, SKPoint.Empty, radii, radii]);
                canvas.DrawRoundRect(rr, paint);
            }
        }

        // The zero line over the bar feet.
        paint.Color = enabled ? theme.Color.Border : theme.Color.BorderDisabled;
        canvas.DrawLine(plot.Left, zeroY, plot.Right, zeroY, paint);

        DrawLegend(canvas, SKRect.Create(plot.Left, Bounds.Bottom - legendH, plot.Width, legendH));

        if (hot >= 0 && InspectPosition is { } ip)
        {
            var entries = new List<(SKColor? Color, string Text)>();
            for (int si = 0; si < Series.Count; si++)
            {
                var s = Series[si];
                if (hot >= s.Points.Count) continue;
                entries.Add((SeriesColor(si), (s.Name.Length > 0 ? s.Name + ": " : "") + FormatValue(s.Points[hot].Y)));
            }
            DrawReadout(canvas, ip, SlotLabel(hot), entries);
        }
    }
}
