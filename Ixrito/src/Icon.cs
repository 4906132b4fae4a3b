/*
 * Draws one glyph into the element's bounds. The color is picked on every draw from the current
 * theme and the enabled state, and IconRenderer does the stroking with the set StrokeWidth.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>Draws a vector glyph from an <see cref="IconGlyph"/>.</summary>
public class Icon : UiElement
{
    [Description("Which glyph to draw.")]
    public IconGlyph Glyph { get; set; }

    [Description("Glyph color; null follows the theme (Text, or TextDisabled when disabled).")]
    public SKColor? Color { get; set; }

    [Description("Stroke weight of the glyph lines.")]
    public float StrokeWidth { get; set; } = 1.6f;

    public Icon()
    {
        // Hit testing is off for the icon itself.
        IsHitTestVisible = false;
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        // Disabled wins even over an explicit Color, so a disabled icon always uses TextDisabled.
        var color = !IsEffectivelyEnabled
            ? theme.Color.TextDisabled
            : Color ?? theme.Color.Text;

        IconRenderer.Draw(canvas, Glyph, Bounds, color, StrokeWidth);
    }
}
