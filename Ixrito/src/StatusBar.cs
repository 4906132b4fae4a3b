/*
 * Draws a window's footer strip: the shared background, a one-pixel top rule, and a single line of
 * muted status text at the left. Layout measures the text with the same font size that drawing
 * uses and starts placing visible children after it. Each child gets the width of its SizeRequest
 * and is centred vertically on the strip. Drawing fits the text to the strip's inner width.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The strip along a window's foot: a line of status text at the left, then any child elements
/// (a label, a badge) in a row after it, each at its own Bounds size, centred on the strip.
/// </summary>
public class StatusBar : Panel
{
    [Description("The status line at the left.")]
    public string Text { get; set; } = "";

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 12f;

    [Description("Inner horizontal padding at both edges.")]
    public float Padding { get; set; } = 12f;

    [Description("Gap between the text and the items after it.")]
    public float Spacing { get; set; } = 12f;

    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

    private float TextWidth()
    {
        // Empty text measures 0, so Layout also skips the Spacing gap after it.
        if (Text.Length == 0) return 0f;
        using var font = Theme.Current.Typography.Font(FontSize);
        return font.MeasureText(Text);
    }

    public override void Layout()
    {
        float textWidth = TextWidth();
        // With Padding 12, Spacing 12 and text 80 wide, the first child starts at Left + 104; with
        // no text it starts at Left + 12.
        float x = Bounds.Left + Padding + textWidth + (textWidth > 0 ? Spacing : 0f);
        foreach (var child in Children)
        {
            if (!child.IsVisible) continue;
            var size = child.SizeRequest;
            // A height request of zero or less fills the strip, and a taller request is capped at
            // the strip height.
            float h = size.Height > 0 ? Math.Min(size.Height, Bounds.Height) : Bounds.Height;
            child.ArrangeExact(SKRect.Create(x, Bounds.MidY - h / 2f, size.Width, h));
            x += size.Width + Spacing;
        }
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        var theme = Theme.Current;
        using (var line = new SKPaint { Color = theme.Color.Border })
            canvas.DrawRect(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 1f), line);
        if (Text.Length == 0) return;
        using var font = theme.Typography.Font(FontSize);
        using var paint = new SKPaint { IsAntialias = true, Color = IsEffectivelyEnabled ? theme.Color.TextMuted : theme.Color.TextDisabled };
        // The baseline is shifted by half of ascent plus descent, with ascent negative, so the
        // glyph box is centred on MidY.
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        // A null result from Fit is drawn as an empty string.
        string shown = TextElide.Fit(Text, font, Math.Max(0f, Bounds.Width - Padding * 2)) ?? "";
        canvas.DrawText(shown, Bounds.Left + Padding, baseline, SKTextAlign.Left, font, paint);
    }
}
