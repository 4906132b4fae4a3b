using System;
using System.ComponentModel;
using SkiaSharp;
namespace Ixrito;

/// <summary>
/// A push-button: text on a filled, rounded background. The fill follows
/// the button's state (idle/hover/pressed/disabled), eased at the theme's
/// StateChange rate. Fires
/// <see cref="Clicked"/> only when the pointer is released while still over it
/// (not merely when pressed).
/// </summary>
public class Button : UiElement
{
    /// <summary>
    /// Both run from 0 to 1, are eased in Update and are blended in OnDraw.
    /// </summary>
    private float _hoverMix;
    private float _pressMix;

    [Description("Visual role: Primary fills with Accent, Secondary with Surface, Subtle fills with nothing until hovered, Destructive is a Secondary in the failure colour. Explicit color properties override any of them.")]
    public ButtonVariant Variant { get; set; } = ButtonVariant.Primary;

    /// <summary>The label. Placement follows <see cref="ContentAlignment"/> (Center by default).</summary>
    [Description("The label. Placement follows ContentAlignment (Center by default).")]
    public string Text { get; set; } = "";

    /// <summary>Optional leading glyph; None draws text only. With empty Text the glyph centers (icon button).</summary>
    [Description("Optional leading glyph; None draws text only. With empty Text the glyph centers (icon button).")]
    public IconGlyph Glyph { get; set; } = IconGlyph.None;

    /// <summary>Icon drawn AFTER the label (menu-opening buttons carry a ChevronDown — the designs' affordance that a click opens something). None hides it.</summary>
    [Description("Icon drawn AFTER the label (menu-opening buttons carry a ChevronDown — the designs' affordance that a click opens something). None hides it.")]
    public IconGlyph TrailingGlyph { get; set; } = IconGlyph.None;
    public const float DefaultGlyphSize = 16f;

    /// <summary>Glyph edge length. Null uses <see cref="DefaultGlyphSize"/> — a ribbon button whose label is 11.5 wants 14, so the icon does not outweigh the word it belongs to.</summary>
    [Description("Glyph edge length. Null uses 16 — a ribbon button whose label is 11.5 wants 14, so the icon does not outweigh the word it belongs to.")]
    public float? GlyphSize { get; set; }
    public const float DefaultGlyphGap = 6f;

    /// <summary>Gap between the glyph and the label. Null uses 6.</summary>
    [Description("Gap between the glyph and the label. Null uses 6.")]
    public float? GlyphGap { get; set; }

    /// <summary>Text size in logical pixels.</summary>
    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    /// <summary>Where the label sits across the button. Center suits a command; Start suits a row in a list, where centred labels of differing lengths never form a column.</summary>
    [Description("Where the label sits across the button. Center suits a command; Start suits a row in a list, where centred labels of differing lengths never form a column.")]
    public Alignment ContentAlignment { get; set; } = Alignment.Center;

    /// <summary>Inset from the button's edge when ContentAlignment is Start or End.</summary>
    [Description("Inset from the button's edge when ContentAlignment is Start or End.")]
    public float ContentPadding { get; set; } = 10f;

    /// <summary>Take the width the content needs, at the standard control height. Off by default: a zero-size Bounds is the hide idiom.</summary>
    [Description("Take the width the content needs, at the standard control height. Off by default: a zero-size Bounds is the hide idiom.")]
    public bool AutoSize { get; set; }

    public SKSize Measure()
    {
        using SKFont font = Theme.Current.Typography.Font(FontSize);
        // Example: padding 10, a 40px label and a leading glyph of 16 + 6 give 92 wide; the height
        // is always 28.
        float glyphSize = GlyphSize ?? DefaultGlyphSize;
        float gap = GlyphGap ?? DefaultGlyphGap;
        float width = ContentPadding * 2 + font.MeasureText(Text);
        if (Glyph != IconGlyph.None) width += glyphSize + gap;
        if (TrailingGlyph != IconGlyph.None) width += glyphSize + gap;
        return new SKSize(width, 28f);
    }

    public override void Layout()
    {
        // A parked button is not resized, so the zero-size hide is not undone by AutoSize.
        if (AutoSize && !IsParked)
        {
            SKSize size = Measure();
            // The top-left corner is kept; only the size changes.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, size.Width, size.Height));
        }
        base.Layout();
    }

    /// <summary>The label plus its padding: the width this button needs to draw without overdrawing, measured against the current theme's font.</summary>
    [Description("The width this button needs to draw its label without overdrawing: content plus ContentPadding on both sides, measured against the current theme. For containers that size buttons themselves.")]
    public float MeasuredWidth
    {
        get
        {
            using SKFont font = Theme.Current.Typography.Font(FontSize);
            // A trailing glyph adds DefaultGlyphSize, whatever GlyphSize is set to.
            return ContentWidth(font) + ContentPadding * 2
                + (TrailingGlyph != IconGlyph.None ? DefaultGlyphSize : 0f);
        }
    }

    /// <summary>Raised when the button is pressed and released while over it.</summary>
    [Description("Raised when the button is pressed and released while over it.")]
    public event Action? Clicked;

    public override void Update(float deltaSeconds)
    {
        float rate = Theme.Current.Motion.StateChange;
        // The hover target is 0 while disabled, so the hover tint fades out when the button is
        // disabled.
        _hoverMix = Animation.Approach(_hoverMix, IsHovered && IsEffectivelyEnabled ? 1f : 0f, deltaSeconds, rate);
        _pressMix = Animation.Approach(_pressMix, IsPressed ? 1f : 0f, deltaSeconds, rate);
        base.Update(deltaSeconds);
    }


    /// <summary>Corner radius; null follows the theme (CornerRadius.Button).</summary>
    [Description("Corner radius; null follows the theme (CornerRadius.Medium).")]
    public float? CornerRadius { get; set; }

    /// <summary>Fill in the idle state; null follows the theme (Accent or Surface per Variant).</summary>
    [Description("Fill in the idle state; null follows the theme (Accent or Surface per Variant).")]
    public SKColor? Background { get; set; }

    /// <summary>Fill while hovered; null follows the theme (AccentHover or SurfaceHover per Variant).</summary>
    [Description("Fill while hovered; null follows the theme (AccentHover or SurfaceHover per Variant).")]
    public SKColor? HoverBackground { get; set; }

    /// <summary>Fill while held down; null follows the theme (AccentPressed or SurfacePressed per Variant).</summary>
    [Description("Fill while held down; null follows the theme (AccentPressed or SurfacePressed per Variant).")]
    public SKColor? PressedBackground { get; set; }

    /// <summary>Text color; null follows the theme (TextOnAccent or Text per Variant).</summary>
    [Description("Text color; null follows the theme (TextOnAccent or Text per Variant).")]
    public SKColor? TextColor { get; set; }

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        bool primary = Variant == ButtonVariant.Primary;
        bool subtle = Variant == ButtonVariant.Subtle;

        SKColor from, text, hoverColor, pressColor, fill;
        if (IsEffectivelyEnabled)
        {
            // Explicit Background/HoverBackground/PressedBackground/TextColor win; the
            // Variant tokens are the fallback.
            from = Background ?? (subtle ? SKColors.Transparent : primary ? theme.Color.Accent : theme.Color.Surface);
            text = TextColor ?? (primary ? theme.Color.TextOnAccent : Variant == ButtonVariant.Destructive ? theme.Color.StatusFail : theme.Color.Text);
            // Subtle uses the explicit or Surface hover colour as is; other variants pass it
            // through theme.Interaction with the idle fill and text colour.
            hoverColor = subtle ? (HoverBackground ?? theme.Color.SurfaceHover)
                : theme.Interaction.HoverColor(from, text,
                    HoverBackground ?? (primary ? theme.Color.AccentHover : theme.Color.SurfaceHover));
            pressColor = subtle ? (PressedBackground ?? theme.Color.SurfacePressed)
                : theme.Interaction.PressColor(from, text,
                    PressedBackground ?? (primary ? theme.Color.AccentPressed : theme.Color.SurfacePressed));
            SKColor hovered = Animation.Lerp(from, hoverColor, _hoverMix);
            // Press is blended over the hover blend: with hover at 1 and press at 0.5, the fill is
            // halfway between hoverColor and pressColor.
            fill = Animation.Lerp(hovered, pressColor, _pressMix);
        }
        else
        {
            // Disabled: a flat disabled fill and foreground, no hover or press easing.
            fill = subtle ? SKColors.Transparent : primary ? theme.Color.AccentDisabled : theme.Color.ControlDisabled;
            text = theme.Color.TextDisabled;
        }

        // The radius is capped at half the height: a 28-high button asking for 20 gets 14, a pill.
        float r = Math.Min(CornerRadius ?? theme.CornerRadius.Button, Bounds.Height / 2f);
        using var shell = new SKPaint { Color = fill, IsAntialias = true };
        canvas.DrawRoundRect(Bounds, r, r, shell);
        if (Variant is ButtonVariant.Secondary or ButtonVariant.Destructive)
        {
            using var border = new SKPaint
            {
                Color = IsEffectivelyEnabled ? theme.Color.Border : theme.Color.BorderDisabled,
                IsStroke = true, StrokeWidth = 1f, IsAntialias = true,
            };
            // A half-pixel inset keeps the 1px stroke inside Bounds and on the pixel grid.
            SKRect inset = SKRect.Inflate(Bounds, -0.5f, -0.5f);
            canvas.DrawRoundRect(inset, r, r, border);
        }

        // With no label and no leading glyph, nothing is drawn here, the trailing glyph included.
        if (!string.IsNullOrEmpty(Text) || Glyph != IconGlyph.None)
        {
            using SKFont font = theme.Typography.Font(FontSize);
            using var paint = new SKPaint { Color = text, IsAntialias = true };
            SKFontMetrics m = font.Metrics;
            // Centres the text's ink on MidY; ascent is negative.
            float baseline = Bounds.MidY - (m.Ascent + m.Descent) / 2f;

            bool hasGlyph = Glyph != IconGlyph.None;
            bool hasText = Text.Length > 0;
            float glyphSize = GlyphSize ?? DefaultGlyphSize;
            float glyphGap = GlyphGap ?? DefaultGlyphGap;
            // The gap counts only when both glyph and label exist, so an icon-only button centres
            // on the glyph alone.
            float contentWidth = (hasGlyph ? glyphSize : 0)
                + (hasText && hasGlyph ? glyphGap : 0)
                + (hasText ? font.MeasureText(Text) : 0);
            // Example: Center in a 100-wide button at x 0 with 60 of content starts at 20.
            float startX = ContentAlignment switch
            {
                Alignment.Start => Bounds.Left + ContentPadding,
                Alignment.End => Bounds.Right - ContentPadding - contentWidth,
                _ => Bounds.MidX - contentWidth / 2f,
            };
            if (hasGlyph)
            {
                // The icon's edge steps with its label (ribbon commands are 11.5px small-caps
                // rows: a 16px icon next to them outweighs them and reads as two separate rows).
                IconRenderer.Draw(canvas, Glyph,
                    SKRect.Create(startX, Bounds.MidY - glyphSize / 2f, glyphSize, glyphSize),
                    text, 1.5f);
            }
            if (hasText) canvas.DrawText(Text, hasGlyph ? startX + (glyphSize + glyphGap) : startX,
                baseline, SKTextAlign.Left, font, paint);

            // The trailing glyph follows the label as content (not subject to
            // ContentAlignment — it sits a small gap after the text). It's laid out but
            // not part of contentWidth, so a menu affordance rides at the end.
            if (TrailingGlyph != IconGlyph.None)
                IconRenderer.Draw(canvas, TrailingGlyph,
                    SKRect.Create(startX + contentWidth + 4f, Bounds.MidY - 6f, 12f, 12f),
                    text, 1.5f);
        }
    }

    /// <summary>The glyph, gap and label width at the button's font size.</summary>
    private float ContentWidth(SKFont font)
    {
        bool hasGlyph = Glyph != IconGlyph.None, hasText = Text.Length > 0;
        // Mirrors the contentWidth computed in OnDraw, so MeasuredWidth matches what is painted.
        return (hasGlyph ? GlyphSize ?? DefaultGlyphSize : 0)
            + (hasText && hasGlyph ? GlyphGap ?? DefaultGlyphGap : 0)
            + (hasText ? font.MeasureText(Text) : 0);
    }

    protected internal override void OnClick() => Clicked?.Invoke();
}
