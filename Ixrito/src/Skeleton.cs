using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A placeholder block showing where content will appear while it loads, with an optional shimmer
/// band sweeping across (the reduced-motion rule applies to the shimmer).
/// </summary>
public class Skeleton : UiElement
{
    /// <summary>Corner radius of the placeholder block.</summary>
    [Description("Corner radius of the placeholder block.")]
    public float CornerRadius { get; set; } = 6f;

    /// <summary>Seconds for the highlight band to cross the block once.</summary>
    [Description("Seconds for the highlight band to cross the block once.")]
    public float ShimmerSeconds { get; set; } = 1.75f;

    private float _phase;

    public Skeleton()
    {
        IsHitTestVisible = false; // never a hit obstacle
    }

    /// <summary>
    /// The phase only advances while motion is allowed, so re-enabling motion resumes from where it
    /// stopped.
    /// </summary>
    public override void Update(float deltaSeconds)
    {
        // A ShimmerSeconds of zero or below freezes the band instead of dividing by zero.
        if (!Theme.Current.Motion.IsReduced && ShimmerSeconds > 0f)
            _phase = (_phase + deltaSeconds / ShimmerSeconds) % 1f;
        base.Update(deltaSeconds);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        using var paint = new SKPaint { Color = theme.Color.SurfaceHover, IsAntialias = true };
        canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, paint);

        // Under reduced motion only the flat block is drawn.
        if (theme.Motion.IsReduced)
            return;

        // The shimmer band: a soft lighter diagonal that slides left-to-right, then wraps.
        float sweep = Bounds.Left + (Bounds.Width + 160f) * _phase - 80f;
        SKColor peak = theme.Color.Surface;
        using var gradient = SKShader.CreateLinearGradient(
            new SKPoint(sweep - 80f, Bounds.Top), new SKPoint(sweep + 80f, Bounds.Top),
            [peak.WithAlpha(0), peak.WithAlpha(176), peak.WithAlpha(0)],
            SKShaderTileMode.Clamp);
        // The gradient paints transparent outside the band, so the second round rect only lightens
        // the band region.
        paint.Shader = gradient;
        canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, paint);
        // The shader is detached before the gradient is disposed at the end of scope.
        paint.Shader = null;
    }
}
