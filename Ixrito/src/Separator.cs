using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>A thin horizontal or vertical line that partitions content — toolbars, panels, lists.</summary>
public class Separator : UiElement
{
    /// <summary>
    /// Purely decorative, so pointer input passes through to whatever lies beneath.
    /// </summary>
    public Separator() => IsHitTestVisible = false;

    /// <summary>Axis of the line: Horizontal spans the width, Vertical the height.</summary>
    [Description("Axis of the line: Horizontal spans the width, Vertical the height.")]
    public Orientation Orientation { get; set; }

    /// <summary>Line thickness in logical pixels.</summary>
    [Description("Line thickness in logical pixels.")]
    public float Thickness { get; set; } = 1;

    /// <summary>Line color; null follows the theme (Border).</summary>
    [Description("Line color; null follows the theme (Border).")]
    public SKColor? Color { get; set; }

    protected override void OnDraw(SKCanvas canvas)
    {
        using SKPaint paint = new() { Color = Color ?? Theme.Current.Color.Border, StrokeWidth = Thickness, IsAntialias = true };
        // The line runs across the middle of Bounds, so Thickness grows equally either side and
        // can spill past it.
        if (Orientation == Orientation.Horizontal)
        {
            canvas.DrawLine(Bounds.Left, Bounds.MidY, Bounds.Right, Bounds.MidY, paint);
        }
        else
        {
            canvas.DrawLine(Bounds.MidX, Bounds.Top, Bounds.MidX, Bounds.Bottom, paint);
        }
    }
}
