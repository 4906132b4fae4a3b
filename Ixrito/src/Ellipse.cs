using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// An axis-aligned ellipse / circle inscribed in <see cref="UiElement.Bounds"/>.
/// </summary>
public class Ellipse : UiElement
{
    /// <summary>Interior color; <c>null</c> draws no fill.</summary>
    [Description("Interior color; null draws no fill.")]
    public SKColor? Fill { get; set; }

    /// <summary>Outline color; <c>null</c> follows the theme (<see cref="ColorScheme.Border"/>).</summary>
    [Description("Outline color; null follows the theme (Border).")]
    public SKColor? Stroke { get; set; }

    /// <summary>Outline thickness; <c>0</c> draws no outline.</summary>
    [Description("Outline thickness; 0 draws no outline.")]
    public float StrokeWidth { get; set; } = 1f;

    /// <summary>
    /// Fill is drawn before the outline, so the stroke sits on top; an outline straddles Bounds by
    /// half its width on each side.
    /// </summary>
    protected override void OnDraw(SKCanvas canvas)
    {
        using var paint = new SKPaint { IsAntialias = true };

        // A fully transparent fill is skipped rather than drawn.
        if (Fill is { Alpha: > 0 } fill)
        {
            paint.Color = fill;
            canvas.DrawOval(Bounds, paint);
        }
        if (StrokeWidth > 0f)
        {
            // The paint is reused from the fill, so only style, width and color are switched; the
            // stroke always follows any fill.
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = StrokeWidth;
            paint.Color = Stroke ?? Theme.Current.Color.Border;
            canvas.DrawOval(Bounds, paint);
        }
    }
}
