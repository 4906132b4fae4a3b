using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Inline text action that reads as a web link: accent colour, hover cursor and an
/// underline that eases in on hover. The underline rides the hover mix together with
/// the colour, so both change speeds read as one state change.
/// </summary>
/// <remarks>
/// With <c>HoverColor</c> unset the colour stays put and only the underline eases in.
/// </remarks>
public class HyperlinkButton : UiElement
{
    [Description("The link text.")]
    public string Text { get; set; } = "";

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    [Description("Link color; null follows the theme (Accent).")]
    public SKColor? Color { get; set; }

    [Description("Color under the pointer; null keeps Color and animates only the underline.")]
    public SKColor? HoverColor { get; set; }

    [Description("Draws the hover underline. False for navigation lists that mark hover with colour and a row fill instead.")]
    public bool HoverUnderline { get; set; } = true;

    private float _hoverMix;

    [Description("Raised when the link is clicked.")]
    public event Action? Clicked;

    public HyperlinkButton() => Cursor = CursorType.Hand;

    public override void Layout()
    {
        using var font = Theme.Current.Typography.Font(FontSize);
        SelfSize(SKRect.Create(
            Bounds.Left,
            Bounds.Top,
            font.MeasureText(Text),
            Math.Max(Bounds.Height, FontSize * 1.5f)));
        base.Layout();
    }

    public override void Update(float deltaSeconds)
    {
        // Hover counts only while enabled, so a disabled link eases back to its resting state.
        _hoverMix = Animation.Approach(
            _hoverMix, IsHovered && IsEffectivelyEnabled ? 1f : 0f, deltaSeconds, Theme.Current.Motion.StateChange);
        base.Update(deltaSeconds);
    }

    protected internal override void OnClick() => Clicked?.Invoke();

    protected override void OnDraw(SKCanvas canvas)
    {
        var t = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        var colorA = enabled ? (Color ?? t.Color.Accent) : t.Color.TextDisabled;
        if (enabled && HoverColor is { } h) colorA = Animation.Lerp(colorA, h, _hoverMix);
        // Pressed overrides both the base colour and the hover blend.
        var color = IsPressed ? t.Color.AccentPressed : colorA;

        using var font = t.Typography.Font(FontSize);
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
        canvas.DrawText(Text, Bounds.Left, baseline, SKTextAlign.Left, font, paint);

        // Below 0.05 the underline would be nearly invisible, so drawing it is skipped.
        if (HoverUnderline && _hoverMix > 0.05f && enabled)
        {
            // Underline alpha follows the hover mix, so it fades in at the same rate as the colour
            // change.
            paint.Color = color.WithAlpha((byte)(255f * _hoverMix));
            paint.StrokeWidth = 1f;
            // The underline sits 3 pixels below the baseline and spans exactly the measured text
            // width.
            float underlineY = baseline + 3;
            canvas.DrawLine(
                Bounds.Left, underlineY,
                Bounds.Left + font.MeasureText(Text), underlineY,
                paint);
        }
    }
}
