using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Shared rendering of the <b>tag chip</b> device — a tinted pill with a tinted border and
/// coloured text, drawn the same way wherever it appears.
/// </summary>
public static class ChipRenderer
{
    /// <summary>Horizontal padding inside the pill, either side of the text.</summary>
    public const float PadX = 5f;

    /// <summary>The pill's width for <paramref name="text"/> — the text measure plus the
    /// two <see cref="PadX"/> pads. Caller sets the font; the caller owns its lifetime.</summary>
    public static float Width(SKFont font, string text) => font.MeasureText(text) + PadX * 2;

    /// <summary>
    /// Draws the chip — the tint wash inside a 1px same-hue border, `text` centred on the
    /// bounds' midpoints in <paramref name="color"/>. The caller owns measuring (via
    /// <see cref="Width"/>) and positioning; this paints and nothing else, and disposes
    /// every paint it makes.
    /// </summary>
    public static void Draw(SKCanvas canvas, SKRect bounds, string text, SKColor color, SKFont font)
    {
        float radius = bounds.Height / 2f;
        // The fill and the border use the same hue at different alphas, 0x22 for the wash and 0x66
        // for the outline, so a single colour sets the whole chip.
        using var fill = new SKPaint { Color = color.WithAlpha(0x22), IsAntialias = true };
        using var border = new SKPaint { Color = color.WithAlpha(0x66), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
        canvas.DrawRoundRect(bounds, radius, radius, fill);
        // The border is painted after the fill so the stroke sits on top of the wash.
        canvas.DrawRoundRect(bounds, radius, radius, border);
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        // Vertical centring from the font's own ascent and descent.
        float baseline = bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        // Centre alignment anchors the text at MidX, so bounds sized from Width give PadX on each
        // side.
        canvas.DrawText(text, bounds.MidX, baseline, SKTextAlign.Center, font, paint);
    }
}
