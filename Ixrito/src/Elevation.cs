using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>The shadow tokens, one per elevation (a depth scale). Like the shape tokens these never recolour, so they
/// sit on one record rather than doubling per theme; <see cref="Light"/> gives the lighter-alpha set.</summary>
public sealed class ShadowTokens
{
    /// <summary>Depth ~4.</summary>
    [Description("Depth ~4 — cards and raised controls.")]
    public ShadowToken Rest { get; set; } = new(
        new SKColor(0x00, 0x00, 0x00, 0x42),
        2f,
        4f,
        new SKColor(0x00, 0x00, 0x00, 0x33),
        2f);

    /// <summary>Depth ~8.</summary>
    [Description("Depth ~8 — tooltips.")]
    public ShadowToken Tooltip { get; set; } = new(
        new SKColor(0x00, 0x00, 0x00, 0x42),
        4f,
        8f,
        new SKColor(0x00, 0x00, 0x00, 0x33),
        2f);

    /// <summary>Depth ~16.</summary>
    [Description("Depth ~16 — menus and dropdowns.")]
    public ShadowToken Flyout { get; set; } = new(
        new SKColor(0x00, 0x00, 0x00, 0x42),
        8f,
        16f,
        new SKColor(0x00, 0x00, 0x00, 0x33),
        2f);

    /// <summary>Depth ~28.</summary>
    [Description("Depth ~28 — dialogs.")]
    public ShadowToken Dialog { get; set; } = new(
        new SKColor(0x00, 0x00, 0x00, 0x66),
        14f,
        28f,
        new SKColor(0x00, 0x00, 0x00, 0x4d),
        8f);

    /// <summary>
    /// Same offsets and blurs as the default set; only the alphas drop, so Light changes how dark a
    /// shadow reads, never how far it spreads.
    /// </summary>
    public static ShadowTokens Light() => new()
    {
        Rest = new ShadowToken(new SKColor(0x00, 0x00, 0x00, 0x24), 2f, 4f, new SKColor(0x00, 0x00, 0x00, 0x1f), 2f),
        Tooltip = new ShadowToken(new SKColor(0x00, 0x00, 0x00, 0x24), 4f, 8f, new SKColor(0x00, 0x00, 0x00, 0x1f), 2f),
        Flyout = new ShadowToken(new SKColor(0x00, 0x00, 0x00, 0x24), 8f, 16f, new SKColor(0x00, 0x00, 0x00, 0x1f), 2f),
        Dialog = new ShadowToken(new SKColor(0x00, 0x00, 0x00, 0x3d), 14f, 28f, new SKColor(0x00, 0x00, 0x00, 0x33), 8f),
    };
}

/// <summary>Painting the elevation tokens.</summary>
public static class Elevation
{
    /// <summary>Draws a two-layer drop shadow under a rounded rectangle, read from the record: the ambient layer
    /// straight around the surface, then the key layer moved down by its offset. Both blur with a sigma of half
    /// the token's blur under Normal style.
    /// In: the surface rect, its corner radius, and the shadow record.</summary>
    public static void DrawShadow(SKCanvas canvas, SKRect bounds, float cornerRadius, in ShadowToken token)
    {
        using SKPaint paint = new() { IsAntialias = true };

        // The ambient layer is drawn first, unshifted, so the key layer drawn after it lands on
        // top where the two overlap.
        paint.Color = token.AmbientColor;
        // A blur sigma of half the token's blur, e.g. Dialog's 28 gives a sigma of 14 for the
        // ambient layer and Rest's 4 gives 2.
        paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, token.AmbientBlur * 0.5f);
        canvas.DrawRoundRect(bounds, cornerRadius, cornerRadius, paint);

        // The paint is reused, so colour and mask filter must both be reset here; leaving either
        // would carry the ambient layer's values into the key layer.
        paint.Color = token.KeyColor;
        paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, token.KeyBlur * 0.5f);
        // Only the top moves, by KeyOffsetY; width and height stay the surface's, so the key layer
        // is the same rounded shape shifted down, e.g. 8 for Dialog.
        canvas.DrawRoundRect(SKRect.Create(bounds.Left, bounds.Top + token.KeyOffsetY, bounds.Width, bounds.Height), cornerRadius, cornerRadius, paint);
    }
}
