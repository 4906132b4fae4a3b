using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

// The rectangle and the element everything else builds on. Free layout: its
// children sit as absolute overlays at their own Bounds. Background is null
// here — a plain Panel is transparent by default; chrome subclasses resolve
// null to Surface instead. A Panel has no border of its own.
public class Panel : UiElement
{
    public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Free;

    [Description("Background fill; null means transparent for plain Panels (chrome subclasses resolve null to Surface instead).")]
    public SKColor? Background { get; set; }

    [Description("Corner radius of the background fill.")]
    public float CornerRadius { get; set; }

    /// <summary>
    /// Subclasses override this to map a null Background to another color.
    /// </summary>
    protected virtual SKColor ResolveBackground(ThemeData theme) => Background ?? SKColors.Transparent;

    protected override void OnDraw(SKCanvas canvas)
    {
        SKColor bg = ResolveBackground(Theme.Current);
        // Fully transparent fills draw nothing, so a default Panel costs no paint.
        if (bg.Alpha == 0)
        {
            return;
        }

        // Antialiasing only matters for rounded corners; square fills stay crisp.
        using var paint = new SKPaint { Color = bg, IsAntialias = CornerRadius > 0 };
        if (CornerRadius > 0)
        {
            canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, paint);
        }
        else
        {
            canvas.DrawRect(Bounds, paint);
        }
    }
}
