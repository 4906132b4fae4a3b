/*
 * Draws one frame of a wipe reveal: ContentWipe.Strips cuts rect into strips for the given
 * progress, style, direction and seed, and each strip's part of content is drawn onto canvas,
 * shifted so rect's top-left is the origin and multiplied by scale.
 */
using System;
using SkiaSharp;

namespace Ixrito.Reveal
{
    public static class WipePainter
    {
        public static void Paint(
            SKCanvas canvas,
            SKImage content,
            SKRect rect,
            float progress,
            WipeStyle style,
            float scale = 1f,
            WipeDirection direction = WipeDirection.LeftToRight,
            int seed = 0)
        {
            ArgumentNullException.ThrowIfNull(canvas);
            ArgumentNullException.ThrowIfNull(content);

            foreach (ContentWipe.WipeStrip strip in ContentWipe.Strips(rect, progress, style, direction, seed))
            {
                // Example: rect at (10,20), a 40x50 strip at (30,20) and scale 2 give dest at
                // (40,0) sized 80x100.
                SKRect dest = SKRect.Create(
                    (strip.Rect.Left - rect.Left) * scale,
                    (strip.Rect.Top - rect.Top) * scale,
                    strip.Rect.Width * scale,
                    strip.Rect.Height * scale);
                using SKPaint paint = new() { IsAntialias = false };

                // Alpha is clamped to 0..1 and scaled to a byte, so 0.5 gives 127; otherwise the
                // paint stays opaque.
                if (strip.Alpha < 1f)
                {
                    paint.Color = SKColors.White.WithAlpha((byte)(Math.Clamp(strip.Alpha, 0f, 1f) * 255f));
                }

                if (strip.Block <= 1f)
                {
                    canvas.DrawImage(content, dest, strip.Rect, new SKSamplingOptions(SKFilterMode.Linear), paint);
                    continue;
                }

                // Block is the cell size, so a 100-wide strip with Block 8 gives ceil(12.5) = 13
                // columns, never fewer than one.
                int w = Math.Max(1, (int)MathF.Ceiling(strip.Rect.Width / strip.Block));
                int h = Math.Max(1, (int)MathF.Ceiling(strip.Rect.Height / strip.Block));
                using SKSurface? block = SKSurface.Create(new SKImageInfo(w, h));
                if (block == null)
                {
                    canvas.DrawImage(content, dest, strip.Rect, new SKSamplingOptions(SKFilterMode.Linear), paint);
                    continue;
                }

                block.Canvas.DrawImage(
                    content,
                    dest,
                    SKRect.Create(0, 0, w, h),
                    new SKSamplingOptions(SKFilterMode.Linear));
                using SKImage snapshot = block.Snapshot();
                // Nearest sampling enlarges the small snapshot without blending, which gives the
                // hard-edged cells.
                canvas.DrawImage(snapshot, SKRect.Create(0, 0, w, h), strip.Rect, new SKSamplingOptions(SKFilterMode.Nearest), paint);
            }
        }
    }
}
