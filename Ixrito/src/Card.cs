/*
 * Arranges every child to fill a padded interior and paints a rounded surface with an optional
 * shadow and border. Layout places the children before the base layout runs. Update eases a hover
 * value between 0 and 1, and OnDraw uses it to blend the resting shadow toward the tooltip shadow.
 * Painting goes shadow, then the base fill, then the border stroke on top.
 */
using System.ComponentModel;
using SkiaSharp;
namespace Ixrito;

/// <summary>A rounded, bordered, lightly elevated container that positions all children to fill its interior.</summary>
public class Card : Panel
{
    /// <summary>
    /// 0 at rest and 1 fully raised; Update moves it gradually and OnDraw reads it.
    /// </summary>
    private float _hoverMix;

    public Card() => CornerRadius = 8;

    public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Slot;

    [Description("Inner padding; each child is positioned to fill the padded interior.")]
    public float Padding { get; set; } = 14;

    [Description(
        "Draws the resting shadow. False makes the card FLAT — a grouping surface rather "
        + "than a raised one, which is what Chat's rows and panels actually are.")]
    public bool Elevated { get; set; } = true;

    [Description(
        "Draws the 1px border. False leaves the fill alone; BorderWidth cannot express "
        + "this, because a zero-width stroke still paints a hairline.")]
    public bool ShowBorder { get; set; } = true;

    [Description("Border stroke width in logical pixels.")]
    public float BorderWidth { get; set; } = 1f;

    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

    [Description("When true, the card's shadow deepens while hovered.")]
    public bool RaiseOnHover { get; set; }

    [Description(
        "Horizontal inner padding; null follows Padding. Lets a card keep asymmetric insets — Chat's account rows are 12 across and 8 down.")]
    public float? PaddingX { get; set; }

    [Description("Vertical inner padding; null follows Padding.")]
    public float? PaddingY { get; set; }

    [Description(
        "Border color; null follows the theme's Border. The designs' accent-bordered card (a highlighted "
        + "Get-started card, a selected row) says borderColor: $token:Accent — markup gap #4 from the "
        + "form.json pilot's Welcome round.")]
    public SKColor? BorderColor { get; set; }

    /// <summary>The border pen is resolved through this so a card variant can re-tone the border per paint.</summary>
    protected virtual SKColor ResolveBorderColor(ThemeData theme) => BorderColor ?? theme.Color.Border;

    public override void Layout()
    {
        if (ChildLayout == ChildLayoutStyle.Slot)
        {
            // Each axis falls back to Padding on its own, so setting only PaddingX keeps Padding
            // vertically.
            float padX = PaddingX ?? Padding;
            float padY = PaddingY ?? Padding;
            // Max(0, …) stops a child getting a negative size when the padding exceeds the card.
            // For example, a 20-wide card with PaddingX 14 gives width 0.
            foreach (UiElement child in Children)
                child.ArrangeExact(SKRect.Create(Bounds.Left + padX, Bounds.Top + padY, Math.Max(0, Bounds.Width - (padX * 2)), Math.Max(0, Bounds.Height - (padY * 2))));
        }
        base.Layout();
    }

    public override void Update(float deltaSeconds)
    {
        // The target is 1 only while RaiseOnHover is set and the card is hovered, so turning
        // RaiseOnHover off mid-hover eases the shadow back down.
        _hoverMix = Animation.Approach(_hoverMix, RaiseOnHover && IsHovered ? 1f : 0f, deltaSeconds, Theme.Current.Motion.StateChange);
        base.Update(deltaSeconds);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        // Below 0.05 the resting token is used as is. Above it, key color, offset and blur are
        // interpolated toward the tooltip token, while the ambient part stays at rest. For
        // example, rest blur 4 and tooltip blur 12 at mix 0.5 give 8.
        ShadowToken shadow = _hoverMix < 0.05f
            ? theme.Shadow.Rest
            : new ShadowToken(
                Animation.Lerp(theme.Shadow.Rest.KeyColor, theme.Shadow.Tooltip.KeyColor, _hoverMix),
                theme.Shadow.Rest.KeyOffsetY + ((theme.Shadow.Tooltip.KeyOffsetY - theme.Shadow.Rest.KeyOffsetY) * _hoverMix),
                theme.Shadow.Rest.KeyBlur + ((theme.Shadow.Tooltip.KeyBlur - theme.Shadow.Rest.KeyBlur) * _hoverMix),
                theme.Shadow.Rest.AmbientColor,
                theme.Shadow.Rest.AmbientBlur);
        // When Elevated is false, the shadow is skipped entirely, even while hovered.
        if (Elevated)
            Elevation.DrawShadow(canvas, Bounds, CornerRadius, shadow);
        base.OnDraw(canvas);
        // The border comes after the base fill so the stroke is painted over it.
        if (!ShowBorder) return;
        using SKPaint border = new() { Style = SKPaintStyle.Stroke, StrokeWidth = BorderWidth, Color = ResolveBorderColor(theme), IsAntialias = true };
        canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
    }
}
