using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A single selectable chip — the atom under quick filters, tag selectors and category pickers.
/// A chip is the thing you click, optionally with a removing ✕.
/// </summary>
/// <remarks>
/// <para>Compact pill, filled with a subtle border at rest, a wash one step stronger on
/// hover. Disabled is a wash too — the fill stays recognisable but inert.</para>
/// </remarks>
public class Chip : UiElement
{
    [Description("The chip's caption.")]
    public string Text { get; set; } = "";

    [Description("Optional leading glyph.")]
    public IconGlyph Glyph { get; set; }
    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    /// <summary>Pill height in logical pixels; the corner radius is always half the drawn height.</summary>
    [Description("Pill height in logical pixels; the corner radius is always half the drawn height.")]
    public float PillHeight { get; set; } = 28f;

    /// <summary>Inner padding either side of the content.</summary>
    [Description("Inner padding either side of the content.")]
    public float PaddingX { get; set; } = 12f;
    /// <summary>Shows a trailing ✕ that fires <see cref="Removed"/> when clicked.</summary>
    [Description("Shows a trailing ✕ that fires Removed when clicked.")]
    public bool IsRemovable { get; set; }

    /// <summary>Border colour; null follows the theme (Border, or BorderDisabled when disabled).</summary>
    [Description("Border colour; null follows the theme (Border, or BorderDisabled when disabled).")]
    public SKColor? BorderColor { get; set; }

    /// <summary>Text and glyph colour; null follows the theme (Text, or TextDisabled when disabled).</summary>
    [Description("Text and glyph colour; null follows the theme (Text, or TextDisabled when disabled).")]
    public SKColor? TextColor { get; set; }

    /// <summary>
    /// When false the pill draws its border and text only — no fill, and no hover wash.
    /// </summary>
    [Description("When false the pill draws its border and text only — no fill, and no hover wash.")]
    public bool Filled { get; set; } = true;

    /// <summary>The measured width the content wants at the current font size — icon,
    /// label, and trailing ✕ included. A screen sizes the chip to this so the label isn't
    /// truncated ("Con…"); <see cref="Layout"/> already sizes the bounds to it.</summary>
    public float MeasuredWidth
    {
        get
        {
            using var font = Theme.Current.Typography.Font(FontSize);
            return PaddingX * 2
                + font.MeasureText(Text)
                + (Glyph != IconGlyph.None ? 20 : 0)
                + (IsRemovable ? 24 : 0);
        }
    }

    public override void Layout()
    {
        // A zero-size Bounds is the hide idiom, so a hidden chip is left unsized rather than grown
        // back to its content width.
        if (Bounds.Width <= 0 && Bounds.Height <= 0)
        {
            base.Layout();
            return;
        }

        using var font = Theme.Current.Typography.Font(FontSize);
        // This must stay in step with MeasuredWidth and with OnDraw: 20 covers the glyph advance
        // and 24 the trailing ✕ zone.
        float width = PaddingX * 2 + font.MeasureText(Text)
            + (Glyph != IconGlyph.None ? 20 : 0)
            + (IsRemovable ? 24 : 0);
        // The pill height always comes from PillHeight, overriding whatever height the container
        // gave.
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, width, PillHeight));
        base.Layout();
    }

    public override void Update(float deltaSeconds)
    {
        _hoverMix = Animation.Approach(_hoverMix, IsHovered && IsEffectivelyEnabled ? 1 : 0, deltaSeconds, Theme.Current.Motion.StateChange);
        base.Update(deltaSeconds);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        var enabled = IsEffectivelyEnabled;
        var baseFill = theme.Color.Surface;
        var fill = !enabled
            ? theme.Color.ControlDisabled
            : IsPressed
                ? theme.Interaction.PressColor(baseFill, theme.Color.Text, theme.Color.SurfacePressed)
                : Animation.Lerp(baseFill, theme.Interaction.HoverColor(baseFill, theme.Color.Text, theme.Color.SurfaceHover), _hoverMix);

        // The radius follows the drawn height rather than PillHeight, so the ends stay round if
        // the bounds are changed after Layout.
        float radius = Bounds.Height / 2;
        using var paint = new SKPaint { Color = fill, IsAntialias = true };
        if (Filled)
        {
            canvas.DrawRoundRect(Bounds, radius, radius, paint);
        }

        // The border is drawn even when Filled is false, reusing the same paint switched to
        // stroke.
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1;
        paint.Color = BorderColor ?? (enabled ? theme.Color.Border : theme.Color.BorderDisabled);
        canvas.DrawRoundRect(Bounds, radius, radius, paint);

        var textColor = TextColor ?? (enabled ? theme.Color.Text : theme.Color.TextDisabled);
        float nextX = Bounds.Left + PaddingX;
        if (Glyph != IconGlyph.None)
        {
            // The top offset of 7 is half of the 14-pixel GlyphSize, centring the glyph
            // vertically.
            IconRenderer.Draw(canvas, Glyph, SKRect.Create(nextX, Bounds.MidY - 7, GlyphSize, GlyphSize), textColor, 1.4f);
            // The advance is 20, the 14-pixel glyph plus a 6-pixel gap before the text.
            nextX += 20f;
        }

        using var font = theme.Typography.Font(FontSize);
        using var textPaint = new SKPaint { Color = textColor, IsAntialias = true };
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
        canvas.DrawText(Text, nextX, baseline, SKTextAlign.Left, font, textPaint);

        if (IsRemovable)
        {
            // The ✕ is placed from the right edge, so a wider bounds leaves space between the
            // label and the ✕.
            IconRenderer.Draw(canvas, IconGlyph.Close, SKRect.Create(Bounds.Right - PaddingX - GlyphSize, Bounds.MidY - 7, GlyphSize, GlyphSize),
                enabled ? theme.Color.TextMuted : theme.Color.TextDisabled, 1.4f);
        }
    }

    /// <summary>Raised when the chip body is clicked.</summary>
    [Description("Raised when the chip body is clicked.")]
    public event Action? Clicked;

    /// <summary>Raised when the ✕ is clicked; the app removes the chip from its layout.</summary>
    [Description("Raised when the ✕ is clicked; the app removes the chip from its layout.")]
    public event Action? Removed;

    private const float GlyphSize = 14;
    private float _hoverMix;
    private bool _pressOnRemove;

    protected internal override void OnPointerDown(PointerEvent e)
    {
        // The press position decides the outcome of the later click, so pressing on the ✕ and
        // releasing on the body still counts as a removal.
        _pressOnRemove = IsRemovable && e.Position.X >= RemoveZoneLeft;
    }

    protected internal override void OnClick()
    {
        if (_pressOnRemove)
        {
            // Removal and body click exclude each other; a press on the ✕ never raises Clicked.
            Removed?.Invoke();
            return;
        }

        Clicked?.Invoke();
    }

    /// <summary>Left edge of the ✕ hit zone (the glyph plus padding either side of it).</summary>
    private float RemoveZoneLeft => Bounds.Right - PaddingX - GlyphSize - 4;
}
