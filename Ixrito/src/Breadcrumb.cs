using System;
using System.Collections.Generic;
using System.ComponentModel;
using SkiaSharp;
namespace Ixrito;

/// <summary>
/// The trail above a page: segments read left to right from the app root to
/// the current location, each separated by a chevron
/// <see cref="IconGlyph.ChevronRight"/>. Every segment but the last is a button — a
/// click on an ancestor raises <see cref="ItemClicked"/> with its index
/// (the last segment is the current location and draws in the primary text
/// color, un-clickable). Earlier segments draw in the muted color and
/// brighten on hover, so the trail reads as navigation rather than decoration.
/// </summary>
public class Breadcrumb : UiElement
{
    [Description("The trail segments, root first; the last one is the current location.")]
    public List<string> Items { get; } = new();

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13.5f;

    [Description("Raised when an ancestor crumb is clicked, with its index.")]
    public event Action<int>? ItemClicked;

    private SKPoint _lastPress;

    /// <summary>
    /// The press position is kept because OnClick receives no position.
    /// </summary>
    protected internal override void OnPointerDown(PointerEvent e) => _lastPress = e.Position;

    protected internal override void OnClick()
    {
        int i = CrumbAt(_lastPress.X);
        // A miss (-1) and the last segment raise nothing; with no items, Count - 1 is -1 and
        // nothing is ever raised.
        if (i >= 0 && i < Items.Count - 1) ItemClicked?.Invoke(i);
    }

    /// <summary>The segment under a horizontal position (layout order: padding 4, separators 20 wide), or -1.</summary>
    private int CrumbAt(float x)
    {
        // These constants must match OnDraw's, or clicks land on a different segment from the one
        // painted.
        const float SeparatorWidth = 20f, CrumbPad = 4f;
        using SKFont font = Theme.Current.Typography.Font(FontSize);
        float left = Bounds.Left;
        for (int i = 0; i < Items.Count; i++)
        {
            float w = font.MeasureText(Items[i]) + CrumbPad * 2;
            if (x >= left && x < left + w) return i;
            // Only non-last segments are followed by a separator; a point inside a separator
            // matches no segment and yields -1.
            left += w + (i < Items.Count - 1 ? SeparatorWidth : 0);
        }
        return -1;
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        const float SeparatorWidth = 20f, CrumbPad = 4f;
        ThemeData theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        using SKFont font = theme.Typography.Font(FontSize);
        // Ascent is negative and descent positive, so this centres the text's ink vertically on
        // MidY.
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;

        float x = Bounds.Left;
        for (int i = 0; i < Items.Count; i++)
        {
            bool current = i == Items.Count - 1;
            // The disabled check comes first, so a disabled trail greys every segment, including
            // the current one.
            SKColor color = !enabled ? theme.Color.TextDisabled
                : current ? theme.Color.Text
                : IsHovered ? theme.Color.Accent : theme.Color.TextMuted;
            using var paint = new SKPaint { Color = color, IsAntialias = true };
            canvas.DrawText(Items[i], x + CrumbPad, baseline, SKTextAlign.Left, font, paint);
            float advance = font.MeasureText(Items[i]) + CrumbPad * 2;
            x += advance;

            if (!current)
            {
                // A stroked chevron as the 12px separator.
                SKRect sep = SKRect.Create(x + 3f, Bounds.MidY - 6f, 12f, 12f);
                IconRenderer.Draw(canvas, IconGlyph.ChevronRight, sep,
                    enabled ? theme.Color.TextDisabled : theme.Color.BorderDisabled, 1.4f);
                x += SeparatorWidth;
            }
        }
    }
}
