using System;
using SkiaSharp;

namespace Ixrito.Reveal;

/// <summary>
/// The round, theme-aware stroke the traces are drawn with. Holds only its
/// settings; configuring fills in a paint the caller supplies.
/// </summary>
public sealed class RevealStroke
{
    /// <summary>Stroke width in logical pixels.</summary>
    public float Thickness { get; set; } = 1f;

    /// <summary>
    /// Stroke color; null follows the theme's border color.
    /// </summary>
    public SKColor? Color { get; set; }

    /// <summary>
    /// The corner radius node traces round their corners to. Zero walks a
    /// square frame.
    /// </summary>
    public float CornerRadius { get; set; }

    /// <summary>
    /// Configure <paramref name="paint"/> as the stroke, with
    /// <paramref name="opacity"/> (zero to one) applied over the stroke's own
    /// color so reveals can fade a trace in or out.
    /// </summary>
    public SKPaint Configure(SKPaint paint, float opacity)
    {
        ArgumentNullException.ThrowIfNull(paint);
        // The theme color is read at each call, so a theme switch takes effect on the next paint.
        SKColor color = Color ?? Theme.Current.Color.Border;
        paint.IsAntialias = true;
        paint.IsStroke = true;
        paint.StrokeWidth = Thickness;
        paint.StrokeCap = SKStrokeCap.Round;
        // Opacity is clamped before scaling so values outside zero to one cannot wrap the byte;
        // the stroke color's own alpha is replaced, not multiplied.
        paint.Color = color.WithAlpha((byte)(Math.Clamp(opacity, 0f, 1f) * 255));
        return paint;
    }
}
