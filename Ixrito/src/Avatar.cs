/*
 * Draws a round avatar: a clipped photo when Source is set, otherwise a filled circle with up to
 * two uppercase initials. When Background is null, the circle's color comes from a hand-rolled
 * string hash of Name mapped onto a six-color palette, so a given name always gets the same color.
 * A presence dot can be drawn over the bottom-right, sitting on a ring in the app background
 * color.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Circular avatar: a photo when <see cref="Source"/> is set, otherwise initials
/// from <see cref="Name"/> (or explicit <see cref="Initials"/>) on a color
/// derived stably from the name (a fixed multiplicative hash over a fixed palette;
/// no randomness or platform hashes). Optional presence dot.
/// </summary>
public class Avatar : UiElement
{
    /// <summary>
    /// Six entries. StableHash(Name) modulo this length picks the initials background when
    /// Background is null.
    /// </summary>
    private static readonly SKColor[] Palette = new[]
    {
        new SKColor(0xFF3574F0u), new SKColor(0xFF7C3AEDu), new SKColor(0xFF0F8A65u),
        new SKColor(0xFFC2410Cu), new SKColor(0xFFB91C6Cu), new SKColor(0xFF0E7490u),
    };

    [Description("Photo (app-owned lifetime); wins over initials when set.")]
    public SKImage? Source { get; set; }

    [Description("Display name; initials are derived from its first two words.")]
    public string Name { get; set; } = "";

    [Description("Explicit initials; empty derives them from Name.")]
    public string Initials { get; set; } = "";

    [Description("Background behind initials; null picks a deterministic palette color from Name.")]
    public SKColor? Background { get; set; }

    [Description("Presence dot at the bottom-right; None hides it.")]
    public PresenceStatus Presence { get; set; } = PresenceStatus.None;

    public Avatar()
    {
        IsHitTestVisible = false;
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        // Non-square bounds get a circle sized to the shorter side and centred on the bounds.
        float radius = System.Math.Min(Bounds.Width, Bounds.Height) / 2f;
        var center = new SKPoint(Bounds.MidX, Bounds.MidY);
        using var paint = new SKPaint { IsAntialias = true };
        if (Source is not null)
        {
            // Save and Restore scope the circular clip to the photo, so the presence dot drawn
            // afterwards is not clipped.
            canvas.Save();
            using (var clip = new SKRoundRect(SKRect.Create(center.X - radius, center.Y - radius, radius * 2f, radius * 2f), radius, radius))
            {
                canvas.ClipRoundRect(clip, SKClipOperation.Intersect, true);
            }
            SKRect destination = SKRect.Create(center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
            // The whole image is scaled into the square around the circle, so a non-square photo
            // is stretched, not cropped.
            canvas.DrawImage(Source, destination, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
            canvas.Restore();
        }
        else
        {
            string text = ResolveInitials();
            // The index comes from the name, not the displayed initials. For example, Name "A"
            // hashes to 17 × 31 + 65 = 592, and 592 % 6 = 4.
            paint.Color = Background ?? Palette[System.Math.Abs(StableHash(Name)) % Palette.Length];
            canvas.DrawCircle(center, radius, paint);
            if (text.Length > 0)
            {
                using SKFont font = theme.Typography.Font(radius * 0.85f);
                using var inkPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
                float baseline = center.Y - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
                canvas.DrawText(text, center.X, baseline, SKTextAlign.Center, font, inkPaint);
            }
        }
        if (Presence != PresenceStatus.None)
        {
            // At 0.68r along each axis the dot centre lies about 0.96r from the avatar centre,
            // just inside the rim.
            float dotRadius = radius * 0.28f;
            var dotCenter = new SKPoint(center.X + radius * 0.68f, center.Y + radius * 0.68f);
            paint.Color = theme.Color.AppBackground;
            // A disc 2 units larger in the app background color is drawn first, cutting a gap
            // between the dot and the avatar.
            canvas.DrawCircle(dotCenter, dotRadius + 2f, paint);
            if (Presence == PresenceStatus.Offline)
            {
                // A 2-wide stroke at dotRadius − 1 has its outer edge at dotRadius, so the offline
                // ring matches the filled dots' size.
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = 2f;
                paint.Color = theme.Color.TextMuted;
                canvas.DrawCircle(dotCenter, dotRadius - 1f, paint);
                paint.Style = SKPaintStyle.Fill;
                // The offline ring is the last thing drawn, so returning here skips only the
                // filled-dot colors.
                return;
            }
            // Any status other than None, Offline, Online and Away gets the last, red color.
            paint.Color = Presence switch
            {
                PresenceStatus.Online => new SKColor(0xFF22A55Au),
                PresenceStatus.Away => new SKColor(0xFFE0A800u),
                _ => new SKColor(0xFFD2354Bu),
            };
            canvas.DrawCircle(dotCenter, dotRadius, paint);
        }
    }

    private string ResolveInitials()
    {
        if (Initials.Length > 0)
        {
            return Initials.ToUpperInvariant();
        }
        // Splitting only on spaces takes the first and last words. For example, "ada mary
        // lovelace" gives "AL", and a single word gives one letter.
        string[] words = Name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            0 => "",
            1 => System.Char.ToUpperInvariant(words[0][0]).ToString(),
            _ => $"{System.Char.ToUpperInvariant(words[0][0])}{System.Char.ToUpperInvariant(words[^1][0])}",
        };
    }

    private static int StableHash(string s)
    {
        // Platform-stable unlike string.GetHashCode().
        int hash = 17;
        foreach (char c in s)
        {
            unchecked
            {
                // Unchecked wrap-around keeps long names from throwing. For example, "" gives 17,
                // and "A" gives 17 × 31 + 65 = 592.
                hash = (hash * 31) + c;
            }
        }
        return hash;
    }
}
