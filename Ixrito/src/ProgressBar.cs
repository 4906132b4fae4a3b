using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A horizontal progress indicator.
/// </summary>
public class ProgressBar : UiElement
{
    private float _value;

    public ProgressBar()
    {
        IsHitTestVisible = false;
    }

    /// <summary>Upper end of the range (100% fill).</summary>
    [Description("Upper end of the range (100% fill).")]
    public float Maximum { get; set; } = 100;

    /// <summary>Lower end of the range (0% fill).</summary>
    [Description("Lower end of the range (0% fill).")]
    public float Minimum { get; set; }
    /// <summary>Color of the filled portion; <c>null</c> follows the theme (<c>Accent</c>, or <c>AccentDisabled</c> when disabled).</summary>
    [Description("Color of the filled portion; null follows the theme (Accent, or AccentDisabled when disabled).")]
    public SKColor? FillColor { get; set; }

    /// <summary>Current progress; clamped to [<see cref="Minimum"/>, <see cref="Maximum"/>].</summary>
    [Description("Current progress; clamped to [Minimum, Maximum].")]
    public float Value
    {
        get => _value;
        // The clamp uses the bounds in force now; changing Minimum or Maximum later does not
        // re-clamp a stored value.
        set => _value = Math.Clamp(value, Minimum, Maximum);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var radius = Bounds.Height / 2;
        var theme = Theme.Current;
        using var paint = new SKPaint { Color = theme.Color.TrackBackground, IsAntialias = true };
        canvas.DrawRoundRect(Bounds, radius, radius, paint);

        var range = Maximum - Minimum;
        // An empty or inverted range draws no fill, with no division by zero.
        var fraction = range > 0 ? (_value - Minimum) / range : 0f;
        if (fraction <= 0)
            return;

        // The fill is at least as wide as it is tall, so a small fraction still shows as a full
        // round cap instead of a squashed shape.
        var fillWidth = Math.Max(Bounds.Height, Bounds.Width * fraction);
        var fillRect = SKRect.Create(Bounds.Left, Bounds.Top, fillWidth, Bounds.Height);
        // A set FillColor is used only while enabled; disabled always shows AccentDisabled.
        paint.Color = IsEffectivelyEnabled ? FillColor ?? theme.Color.Accent : theme.Color.AccentDisabled;
        canvas.DrawRoundRect(fillRect, radius, radius, paint);
    }
}
