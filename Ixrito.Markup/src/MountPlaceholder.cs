/*
 * Draws a placeholder box from the current theme: a dashed, rounded border, plus optional muted
 * caption text drawn from the left edge at the vertical middle.
 */
namespace Ixrito.Markup;

/// <summary>Dashed-border placeholder.</summary>
public sealed class MountPlaceholder : UiElement
{
    public string Text { get; set; } = "";

    protected override void OnDraw(SkiaSharp.SKCanvas canvas)
    {
        var theme = Theme.Current;
        using var border = new SkiaSharp.SKPaint
        {
            Color = theme.Color.Border,
            Style = SkiaSharp.SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            IsAntialias = true,
            PathEffect = SkiaSharp.SKPathEffect.CreateDash(new[] { 4f, 4f }, 0)
        };
        // Insetting by half the 1px stroke width keeps the whole dashed line inside Bounds instead
        // of clipping its outer half.
        canvas.DrawRoundRect(SkiaSharp.SKRect.Inflate(Bounds, -0.5f, -0.5f), 6f, 6f, border);
        // With empty Text only the border is drawn.
        if (Text.Length == 0) return;
        using var font = theme.Typography.Font(11.5f);
        using var paint = new SkiaSharp.SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
        // DrawText takes a baseline, so adding 4 to MidY lowers the text to sit near the middle.
        canvas.DrawText(Text, Bounds.Left + 10f, Bounds.MidY + 4f, font, paint);
    }
}
