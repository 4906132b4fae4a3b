using SkiaSharp;

namespace Ixrito
{
    /// <summary>
    /// Floating tooltip chip drawn on top of the whole tree by <see cref="UiScene"/>. Not a
    /// child element: tooltips need to escape layout clipping, so the scene paints them last.
    /// </summary>
    internal static class TooltipLayer
    {
        private const float FontSize = 12.5f;
        private const float PaddingX = 10f;
        private const float Height = 26f;

        /// <summary>Draws a tooltip anchored near <paramref name="pointer"/>, clamped into the window.</summary>
        /// <param name="alpha">Opacity 0..1 for the reveal fade (1 = fully shown).</param>
        public static void Draw(SKCanvas canvas, string text, SKPoint pointer, SKRect sceneBounds, float alpha = 1f)
        {
            var theme = Theme.Current;
            using var font = theme.Typography.Font(FontSize);
            var width = font.MeasureText(text) + PaddingX * 2f;
            var x = pointer.X + 12f;
            var y = pointer.Y + 20f; // Clear of the cursor shape.
            // Flipping left is clamped at 4 from the left edge, so a tip wider than the window
            // overflows to the right.
            if (x + width > sceneBounds.Right - 4f)
            {
                x = Math.Max(sceneBounds.Left + 4f, sceneBounds.Right - 4f - width);
            }
            if (y + Height > sceneBounds.Bottom - 4f)
            {
                // Near the bottom the tip goes above the pointer, 8 clear of it; there is no check
                // against the top edge.
                y = pointer.Y - 8f - Height;
            }
            var bounds = SKRect.Create(x, y, width, Height);

            // Cross-fade as a group: shadow + surface + text carry one combined opacity, not three.
            var opacity = (byte)(Math.Clamp(alpha, 0f, 1f) * 255);
            using var opacityPaint = new SKPaint { Color = SKColors.White.WithAlpha(opacity) };
            // The shadow padding is part of the layer; layer bounds govern its clip.
            var layerBounds = bounds;
            // The 20 margin leaves room for the shadow inside the layer bounds; a shadow spreading
            // further is cut.
            layerBounds.Inflate(20f, 20f);
            canvas.SaveLayer(layerBounds, opacityPaint);

            Elevation.DrawShadow(canvas, bounds, 6f, theme.Shadow.Tooltip);
            using var surface = new SKPaint { Color = theme.Color.SurfaceHover, IsAntialias = true };
            canvas.DrawRoundRect(bounds, 6f, 6f, surface);
            surface.Style = SKPaintStyle.Stroke;
            surface.StrokeWidth = 1f;
            surface.Color = theme.Color.Border;
            canvas.DrawRoundRect(bounds, 6f, 6f, surface);

            using var ink = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
            var baseline = bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            canvas.DrawText(text, bounds.Left + PaddingX, baseline, SKTextAlign.Left, font, ink);

            // Matches SaveLayer; the layer is composited at the given opacity only here.
            canvas.Restore();
        }
    }
}
