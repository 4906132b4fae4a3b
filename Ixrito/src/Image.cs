using System;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>How an <see cref="Image"/> fits its bounds.</summary>
public enum Stretch
{
    /// <summary>
    /// At natural size an image larger than the bounds is cropped by the clip.
    /// </summary>
    None,            // natural size, centered
    Fill,            // stretched to the bounds exactly (distorts)
    Uniform,         // fit inside, preserve aspect (the default)
    UniformToFill,   // fill the bounds, preserve aspect (crops)
}

/// <summary>An image in the bounds — either a loaded <see cref="SkiaSharp.SKImage"/> or a solution-relative asset resolved through the scene's asset loader.</summary>
public class Image : UiElement
{
    string? _resolvedPath;
    SKImage? _resolved;

    /// <summary>
    /// The loader runs only when this path changes; Resolved caches the result.
    /// </summary>
    [Description("A solution-relative asset path (e.g. \"Assets/logo.png\"), resolved to an image via the scene's asset loader. Ignored when Bitmap is set.")]
    public string? Source { get; set; }

    /// <summary>
    /// While Bitmap is set, Source is never resolved, so the cached Source image stays as it is.
    /// </summary>
    [Description("An explicit image to draw (programmatic); wins over Source. Lifetime is the app's responsibility — the control never disposes it.")]
    public SKImage? Bitmap { get; set; }

    [Description("How the image is sized into the bounds (centered where relevant).")]
    public Stretch Stretch { get; set; } = Stretch.Uniform;

    [Description("Corner radius the image is clipped to.")]
    public float CornerRadius { get; set; }

    public SKImage? Resolved()
    {
        if (Bitmap != null) return Bitmap;
        var src = Source;
        // An empty Source clears the cache, so setting the same path again reloads it.
        if (string.IsNullOrEmpty(src)) { _resolvedPath = null; return _resolved = null; }
        if (src != _resolvedPath)
        {
            _resolvedPath = src;
            // If there is no scene or loader yet, the null result is cached against this path and
            // is not retried until Source changes.
            _resolved = Scene?.AssetLoader?.Invoke(src);
        }
        return _resolved;
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var image = Resolved();
        if (image == null) return;
        var iw = image.Width;
        var ih = image.Height;
        // Returning early on zero sizes keeps the scale division below from producing infinity or
        // NaN.
        if (iw <= 0 || ih <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0) return;

        // Example with bounds 200x100 and a 400x400 image: Uniform gives min(0.5, 0.25) = 0.25,
        // drawing 100x100 centered. UniformToFill gives max = 0.5, drawing 200x200 with the
        // overflow clipped.
        float scale = Stretch switch
        {
            Stretch.None => 1f,
            Stretch.Uniform => Math.Min(Bounds.Width / iw, Bounds.Height / ih),
            Stretch.UniformToFill => Math.Max(Bounds.Width / iw, Bounds.Height / ih),
            _ => 0f, // Fill stretches each axis independently
        };
        var dw = Stretch == Stretch.Fill ? Bounds.Width : iw * scale;
        var dh = Stretch == Stretch.Fill ? Bounds.Height : ih * scale;
        var dest = SKRect.Create(Bounds.MidX - dw / 2, Bounds.MidY - dh / 2, dw, dh);

        // Save/Restore scopes the clip to this image so siblings drawn later are not clipped.
        canvas.Save();
        if (CornerRadius > 0)
        {
            // Rounding the visible rect, not dest, keeps the corners on what is actually seen.
            // When Uniform letterboxes, the rounding follows the image; when the image overflows,
            // it follows the bounds.
            var clip = SKRect.Intersect(dest, Bounds);
            canvas.ClipRoundRect(new SKRoundRect(clip, CornerRadius, CornerRadius), SKClipOperation.Intersect, antialias: true);
        }
        else
        {
            canvas.ClipRect(Bounds);
        }
        // Linear filtering for downscales (cards, thumbnails) — nearest aliases.
        canvas.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        canvas.Restore();
    }
}
