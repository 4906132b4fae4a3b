using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace Ixrito.Charts;

/// <summary>
/// What every chart shares: the series, the color cycle, the value format and the axis
/// scale, the legend strip under the plot, the "no data" state, the entrance sweep and the
/// pointer readout. Subclasses draw the plot itself in <see cref="UiElement.Draw"/>'s OnDraw.
/// </summary>
public abstract class ChartBase : UiElement
{
    const float SwatchSize = 9f;
    const float SwatchGap = 6f;
    const float EntryGap = 16f;

    float _entranceElapsed;

    /// <summary>The data series, drawn in list order; a series' index picks its palette color.</summary>
    [Description("The data series, drawn in list order; a series' index picks its palette color.")]
    public List<ChartSeries> Series { get; } = new();

    /// <summary>Series colors cycled by index; null or empty uses <see cref="ChartPalette.Default"/>.</summary>
    [Description("Series colors cycled by index; null or empty uses the shared chart palette.")]
    public IReadOnlyList<SKColor>? Palette { get; set; }

    /// <summary>Axis, legend and readout text size in logical pixels.</summary>
    [Description("Axis, legend and readout text size in logical pixels.")]
    public float FontSize { get; set; } = 11f;

    /// <summary>The pointer position while it is over the chart, for the inspect readout; null when the pointer is elsewhere.</summary>
    [Description("The pointer position while it is over the chart, for the inspect readout; null when the pointer is elsewhere.")]
    public SKPoint? InspectPosition { get; set; }

    /// <summary>The entrance sweep, 0..1 with a decelerating ease over the theme's sweep duration; 1 when motion is off.</summary>
    protected float EntranceProgress
    {
        get
        {
            float seconds = Theme.Current.Motion.SweepSeconds;
            if (seconds <= 0f) return 1f;
            return Easing.DecelerateCubic(Math.Clamp(_entranceElapsed / seconds, 0f, 1f));
        }
    }

    /// <summary>Plays the entrance again over the current series — call after replacing the data.</summary>
    public void Refresh() => _entranceElapsed = 0f;

    public override void Update(float deltaSeconds)
    {
        _entranceElapsed += deltaSeconds;
        base.Update(deltaSeconds);
    }

    protected override void OnPointerMove(PointerEvent e) => InspectPosition = e.Position;

    protected override void OnPointerLeave() => InspectPosition = null;

    /// <summary>The color of the series at <paramref name="index"/>: its own color, else the palette's.</summary>
    protected SKColor SeriesColor(int index)
    {
        if (index >= 0 && index < Series.Count && Series[index].Color is { } own) return own;
        var palette = Palette;
        return palette is { Count: > 0 } ? palette[((index % palette.Count) + palette.Count) % palette.Count] : ChartPalette.Color(index);
    }

    /// <summary>A value as the axes and readouts show it: grouped thousands, at most two decimals.</summary>
    protected string FormatValue(double value)
    {
        // Rounding first keeps a tick of 0.30000000000000004 or -1e-17 from reading "0.3" / "-0".
        double rounded = Math.Round(value, 2);
        if (rounded == 0) rounded = 0;
        return rounded.ToString("#,0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A round axis range over lo..hi split into about <paramref name="ticks"/> steps of 1, 2,
    /// 2.5 or 5 times a power of ten. With <paramref name="includeZero"/> the range reaches 0.
    /// </summary>
    protected static (double Min, double Max, double Step) NiceScale(double lo, double hi, int ticks, bool includeZero)
    {
        if (includeZero) { lo = Math.Min(lo, 0); hi = Math.Max(hi, 0); }
        if (hi <= lo)
        {
            // A flat range gets one unit around the value (or 0..1 for zero).
            if (lo == 0) hi = 1;
            else { double pad = Math.Abs(lo) * 0.5; lo -= pad; hi += pad; if (includeZero) { lo = Math.Min(lo, 0); hi = Math.Max(hi, 0); } }
        }
        double step = NiceNumber((hi - lo) / Math.Max(1, ticks - 1));
        double min = Math.Floor(lo / step) * step;
        double max = Math.Ceiling(hi / step) * step;
        if (max <= min) max = min + step;
        return (min, max, step);
    }

    static double NiceNumber(double raw)
    {
        double exponent = Math.Floor(Math.Log10(raw));
        double fraction = raw / Math.Pow(10, exponent);
        double nice = fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 2.5 ? 2.5 : fraction <= 5 ? 5 : 10;
        return nice * Math.Pow(10, exponent);
    }

    /// <summary>The legend's entries: each named series with its color. Unnamed series are left out.</summary>
    protected virtual IEnumerable<(string Label, SKColor Color)> LegendEntries()
    {
        for (int i = 0; i < Series.Count; i++)
            if (Series[i].Name.Length > 0)
                yield return (Series[i].Name, SeriesColor(i));
    }

    float LegendLineHeight => FontSize * Theme.Current.Typography.FontScale + 8f;

    /// <summary>Lays the legend entries out in lines across <paramref name="width"/>: per line, the entries and the line's width.</summary>
    List<(List<(string Label, SKColor Color, float Width)> Entries, float Width)> LegendLines(SKFont font, float width)
    {
        var lines = new List<(List<(string, SKColor, float)>, float)>();
        var current = new List<(string, SKColor, float)>();
        float used = 0f;
        foreach (var (label, color) in LegendEntries())
        {
            float w = SwatchSize + SwatchGap + font.MeasureText(label);
            float add = current.Count == 0 ? w : EntryGap + w;
            // An entry that does not fit starts a new line; an entry wider than the whole width
            // still gets a line of its own.
            if (current.Count > 0 && used + add > width)
            {
                lines.Add((current, used));
                current = new List<(string, SKColor, float)>();
                used = 0f;
                add = w;
            }
            current.Add((label, color, w));
            used += add;
        }
        if (current.Count > 0) lines.Add((current, used));
        return lines;
    }

    /// <summary>The height the legend takes under the plot at <paramref name="width"/>; 0 when there is nothing to list.</summary>
    protected float MeasureLegendHeight(float width)
    {
        using var font = Theme.Current.Typography.Font(FontSize);
        int count = LegendLines(font, Math.Max(1f, width)).Count;
        return count == 0 ? 0f : count * LegendLineHeight + 4f;
    }

    /// <summary>Draws the legend into <paramref name="rect"/>: a color swatch and label per entry, lines centered.</summary>
    protected void DrawLegend(SKCanvas canvas, SKRect rect)
    {
        if (rect.Height <= 0f || rect.Width <= 0f) return;
        var theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        using var font = theme.Typography.Font(FontSize);
        using var paint = new SKPaint { IsAntialias = true };
        float lineH = LegendLineHeight;
        float y = rect.Top + 4f;
        foreach (var (entries, lineWidth) in LegendLines(font, rect.Width))
        {
            float x = rect.Left + Math.Max(0f, (rect.Width - lineWidth) / 2f);
            float mid = y + lineH / 2f;
            foreach (var (label, color, w) in entries)
            {
                paint.Color = enabled ? color : theme.Color.TextDisabled;
                canvas.DrawRoundRect(SKRect.Create(x, mid - SwatchSize / 2f, SwatchSize, SwatchSize), 2f, 2f, paint);
                paint.Color = enabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
                canvas.DrawText(label, x + SwatchSize + SwatchGap, mid - (font.Metrics.Ascent + font.Metrics.Descent) / 2f,
                    SKTextAlign.Left, font, paint);
                x += w + EntryGap;
            }
            y += lineH;
        }
    }

    /// <summary>The empty state: "No data" centered in the chart.</summary>
    protected void DrawNoData(SKCanvas canvas)
    {
        var theme = Theme.Current;
        using var font = theme.Typography.Font(FontSize + 1f);
        using var paint = new SKPaint { IsAntialias = true, Color = IsEffectivelyEnabled ? theme.Color.TextMuted : theme.Color.TextDisabled };
        canvas.DrawText("No data", Bounds.MidX, Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f,
            SKTextAlign.Center, font, paint);
    }

    /// <summary>
    /// The inspect readout beside the pointer: an optional bold title, then one line per entry
    /// with an optional color dot. The card flips to the pointer's left or above it rather than
    /// leave the chart.
    /// </summary>
    protected void DrawReadout(SKCanvas canvas, SKPoint at, string? title, params IReadOnlyList<(SKColor? Color, string Text)> entries)
    {
        var theme = Theme.Current;
        using var font = theme.Typography.Font(FontSize);
        using var bold = theme.Typography.BoldFont(FontSize);
        const float pad = 8f, dot = 7f, dotGap = 6f, offset = 14f;
        float lineH = FontSize * theme.Typography.FontScale + 6f;

        float width = title is null ? 0f : bold.MeasureText(title);
        foreach (var (color, text) in entries)
            width = Math.Max(width, (color is null ? 0f : dot + dotGap) + font.MeasureText(text));
        int lines = entries.Count + (title is null ? 0 : 1);
        if (lines == 0) return;
        var card = SKRect.Create(0, 0, width + pad * 2f, lines * lineH + pad * 2f - 6f);

        float x = at.X + offset;
        if (x + card.Width > Bounds.Right) x = at.X - offset - card.Width;
        float y = at.Y + offset;
        if (y + card.Height > Bounds.Bottom) y = at.Y - offset - card.Height;
        x = Math.Max(Bounds.Left, x);
        y = Math.Max(Bounds.Top, y);
        card.Offset(x, y);

        using var paint = new SKPaint { IsAntialias = true, Color = theme.Color.Surface };
        canvas.DrawRoundRect(card, 6f, 6f, paint);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1f;
        paint.Color = theme.Color.Border;
        canvas.DrawRoundRect(card, 6f, 6f, paint);
        paint.Style = SKPaintStyle.Fill;

        float lineTop = card.Top + pad - 3f;
        float Baseline(SKFont f) => lineTop + lineH / 2f - (f.Metrics.Ascent + f.Metrics.Descent) / 2f;
        if (title is not null)
        {
            paint.Color = theme.Color.Text;
            canvas.DrawText(title, card.Left + pad, Baseline(bold), SKTextAlign.Left, bold, paint);
            lineTop += lineH;
        }
        foreach (var (color, text) in entries)
        {
            float tx = card.Left + pad;
            if (color is { } c)
            {
                paint.Color = c;
                canvas.DrawCircle(tx + dot / 2f, lineTop + lineH / 2f, dot / 2f, paint);
                tx += dot + dotGap;
            }
            paint.Color = theme.Color.TextMuted;
            canvas.DrawText(text, tx, Baseline(font), SKTextAlign.Left, font, paint);
            lineTop += lineH;
        }
    }
}
