using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>A square check box with a label, themed through custom drawing.</summary>
public class CheckBox : UiElement
{
    /// <summary>The designed box edge length; a custom BoxSize scales the tick with it.</summary>
    public const float DefaultBoxSize = 18f;

    [Description("Text shown to the right of the box.")]
    public string Text { get; set; } = "";
    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 15f;

    [Description("Take the standard control height, leaving width to the container. Off by "
        + "default: a zero-size Bounds is the hide idiom.")]
    public bool AutoSize { get; set; }

    /// <summary>AutoSize lands before the base pass so children measure the new width.</summary>
    public override void Layout()
    {
        // A parked element keeps its Bounds as they are, so AutoSize never gives a hidden box a
        // height again.
        if (AutoSize && !IsParked)
        {
            // Only the height is forced to 28; left, top and width are kept, so the container
            // still decides the width.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 28));
        }

        base.Layout();
    }
    [Description("Whether the box is currently checked.")]
    public bool IsChecked { get; set; }

    public override void Update(float deltaSeconds)
    {
        // The hover mix eases towards 1 only while the box is hovered and enabled, so a disabled
        // box fades its hover out rather than snapping.
        _hoverMix = Animation.Approach(_hoverMix, IsHovered && IsEffectivelyEnabled ? 1 : 0, deltaSeconds, Theme.Current.Motion.StateChange);
        base.Update(deltaSeconds);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        var enabled = IsEffectivelyEnabled;

        float box = BoxSize ?? DefaultBoxSize;
        // Every tick coordinate below is designed for an 18-pixel box and multiplied by this; a
        // 27-pixel box gives a scale of 1.5 and a 3-pixel stroke.
        float scale = box / DefaultBoxSize;
        var boxRect = SKRect.Create(Bounds.Left, Bounds.MidY - box / 2, box, box);
        using var paint = new SKPaint { IsAntialias = true };

        // Flat colour at this size; hover and press carry the state. Unchecked stays on
        // Surface, a shade separated from the window.
        if (IsChecked)
        {
            paint.Color = !enabled
                ? theme.Color.AccentDisabled
                : IsPressed
                    ? theme.Interaction.PressColor(theme.Color.Accent, theme.Color.TextOnAccent, theme.Color.AccentPressed)
                    : Animation.Lerp(theme.Color.Accent, theme.Interaction.HoverColor(theme.Color.Accent, theme.Color.TextOnAccent, theme.Color.AccentHover), _hoverMix);
            canvas.DrawRoundRect(boxRect, theme.CornerRadius.Small, theme.CornerRadius.Small, paint);

            paint.Color = enabled ? theme.Color.TextOnAccent : theme.Color.TextDisabled;
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 2 * scale;
            paint.StrokeCap = SKStrokeCap.Round;
            // The tick is two strokes meeting at this shared point, so both legs join cleanly
            // under the round caps.
            var tail = new SKPoint(boxRect.Left + 7.5f * scale, boxRect.Bottom - 4.5f * scale);
            canvas.DrawLine(new SKPoint(boxRect.Left + 4 * scale, boxRect.MidY + 1 * scale), tail, paint);
            canvas.DrawLine(tail, new SKPoint(boxRect.Right - 3.5f * scale, boxRect.Top + 5 * scale), paint);
        }
        else
        {
            paint.Color = !enabled
                ? theme.Color.ControlDisabled
                : IsPressed
                    ? theme.Interaction.PressColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfacePressed)
                    : Animation.Lerp(theme.Color.Surface, theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover), _hoverMix);
            canvas.DrawRoundRect(boxRect, theme.CornerRadius.Small, theme.CornerRadius.Small, paint);
            // The border steps towards the accent on hover.
            paint.Style = SKPaintStyle.Stroke;
            // The border width stays fixed and does not follow the box scale, unlike the tick
            // stroke.
            paint.StrokeWidth = 1.5f;
            paint.Color = !enabled
                ? theme.Color.BorderDisabled
                : Animation.Lerp(theme.Color.Border, theme.Color.AccentHover, _hoverMix);
            canvas.DrawRoundRect(boxRect, theme.CornerRadius.Small, theme.CornerRadius.Small, paint);
        }

        if (string.IsNullOrEmpty(Text))
        {
            return;
        }

        using var font = theme.Typography.Font(FontSize);
        using var textPaint = new SKPaint { Color = enabled ? (TextColor ?? theme.Color.Text) : theme.Color.TextDisabled, IsAntialias = true };
        // Ascent is negative in Skia, so subtracting half of ascent plus descent centres the
        // glyphs' ink on the row's middle rather than placing the baseline there.
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
        // The label starts a fixed 8 pixels after the box, whatever the box size.
        canvas.DrawText(Text, boxRect.Right + 8, baseline, SKTextAlign.Left, font, textPaint);
    }

    /// <summary>Box edge length in logical pixels; null uses the built-in 18. The tick scales with it.</summary>
    [Description("Box edge length in logical pixels; null uses the built-in 18. The tick scales with it.")]
    public float? BoxSize { get; set; }

    /// <summary>Color of the label text; null follows the theme (Text).</summary>
    [Description("Color of the label text; null follows the theme (Text).")]
    public SKColor? TextColor { get; set; }

    private float _hoverMix;

    /// <summary>Raised when the checked state changes, with the new value.</summary>
    [Description("Raised when the checked state changes, with the new value.")]
    public event Action<bool>? CheckedChanged;

    protected internal override void OnClick()
    {
        // The state flips before the event fires, so handlers read the new value both from the
        // argument and from IsChecked.
        IsChecked = !IsChecked;
        CheckedChanged?.Invoke(IsChecked);
    }
}
