/*
 * Paints a level-colored bar on a Skia canvas, taking its hue from LevelDot.ColorFor.
 * Horizontally, it draws a full track with a fill of Bounds.Width times the clamped Share.
 * Vertically, it fills the whole bounds.
 */
using Ixrito.Markup;
using Ixrito.Monitor.Application;

namespace Ixrito.Monitor.Shared;

/// <summary>
/// Share of a level: horizontal by default, filled whole when vertical.
/// Share clamps to 0..1; draws nothing when unmeasured.
/// </summary>
public sealed class LevelBar : UiElement
{
    public FaultLevel Level { get; set; } = FaultLevel.Mismatch;

    public float Share { get; set; }

    public bool Vertical { get; set; }

    protected override void OnDraw(SkiaSharp.SKCanvas canvas)
    {
        if (Bounds.Width <= 0f || Bounds.Height <= 0f) return;
        var theme = Ixrito.Theme.Current;
        // On a 200-wide bar, a Share of 1.4 fills all 200 and -0.2 draws no fill.
        var share = Math.Clamp(Share, 0f, 1f);
        using var track = new SkiaSharp.SKPaint { Color = theme.Color.Surface, IsAntialias = true };
        using var fill = new SkiaSharp.SKPaint { Color = LevelDot.ColorFor(Level, theme), IsAntialias = true };
        // The vertical path returns before the track is drawn, so Share has no effect on it.
        if (Vertical)
        {
            canvas.DrawRect(Bounds, fill);
            return;
        }
        canvas.DrawRect(Bounds, track);
        if (share > 0f)
            canvas.DrawRect(SkiaSharp.SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width * share, Bounds.Height), fill);
    }
}
