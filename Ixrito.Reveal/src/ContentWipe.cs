using SkiaSharp;

namespace Ixrito.Reveal;

/// <summary>Splits a wipe from one face to the next into strips, each with how much of the incoming face shows there.</summary>
public static class ContentWipe
{
    /// <summary>Columns dividing a wipe's own width.</summary>
    public const int Columns = 48;

    /// <summary>Rows a wipe is split into along its height when its direction or style needs them.</summary>
    public const int Rows = 20;

    /// <summary>How much of the whole progress one strip's own fade spans.</summary>
    public const float BandFraction = 0.22f;

    /// <summary>On a side, the coarsest block <see cref="WipeStyle.Pixelate"/> draws a strip whose fade has just begun.</summary>
    public const float CoarsestBlock = 14f;

    /// <summary>How much <see cref="WipeStyle.Scatter"/> varies each strip's band, as a fraction of <see cref="BandFraction"/> either side.</summary>
    public const float ScatterSpread = 0.7f;

    /// <summary>The strips to draw at <paramref name="progress"/> 0–1, each with how much of the incoming face shows (<see cref="WipeStrip.Alpha"/>) and at what block size (<see cref="WipeStrip.Block"/>). Empty before the start, one whole strip at the end; strips whose fade has not begun are left out.</summary>
    public static IReadOnlyList<WipeStrip> Strips(SKRect rect, float progress, WipeStyle style, WipeDirection direction = WipeDirection.LeftToRight, int seed = 0)
    {
        if (rect.Width <= 0 || rect.Height <= 0) return [];
        var p = Math.Clamp(progress, 0f, 1f);
        // The empty-rect check runs first, so a rect with no area yields nothing even at full
        // progress.
        if (p >= 1f) return [new WipeStrip(rect, 1f, 1f)];
        if (p <= 0f) return [];
        // Hard draws the whole rect as one strip with eased alpha. At p 0.5 the alpha is 0.75.
        if (style == WipeStyle.Hard) return [new WipeStrip(rect, Ease(p), 1f)];

        var resolved = Resolve(direction, seed);
        // Rows are used only when the order varies down the height or Scatter varies each cell.
        // Otherwise the rect is 48 full-height columns.
        var rows = TwoDimensional(resolved) || style == WipeStyle.Scatter ? Rows : 1;
        // A 480×200 rect gives 10-wide columns, and with 20 rows each cell is 10 high.
        var tileWidth = rect.Width / Columns;
        var tileHeight = rect.Height / rows;
        var strips = new List<WipeStrip>(Columns * rows);
        for (var row = 0; row < rows; row++)
            for (var col = 0; col < Columns; col++)
            {
                var cell = SKRect.Create(rect.Left + col * tileWidth, rect.Top + row * tileHeight, tileWidth, tileHeight);
                var order = Order(resolved, rect, cell, col, row, seed);
                var band = BandFraction;
                // Scatter scales the band by 1 ± 0.7, so it ranges from 0.066 to 0.374. Seed + 977
                // keeps this variation apart from the Random order hash under the same seed.
                if (style == WipeStyle.Scatter) band *= 1f + (Hash(col, row, seed + 977) * 2f - 1f) * ScatterSpread;
                // Scaling by (1 − band) makes the last strip (order 1) reach full exactly at p 1.
                // With order 0.5 and band 0.22, the fade runs from 0.39 to 0.61.
                var start = order * (1f - band);
                // Guards the divide if the band ever reaches zero.
                var local = band <= 0f ? 1f : Math.Clamp((p - start) / band, 0f, 1f);
                if (local <= 0f) continue;
                var (alpha, block) = style switch
                {
                    WipeStyle.Hard => (1f, 1f),
                    WipeStyle.Columns => (1f, 1f),
                    WipeStyle.Gradient => (Ease(local), 1f),
                    WipeStyle.Scatter => (Ease(local), 1f),
                    WipeStyle.Pixelate => (1f, Math.Max(1f, CoarsestBlock * (1f - Ease(local)))),
                    _ => (1f, 1f),
                };
                strips.Add(new WipeStrip(cell, alpha, block));
            }
        return strips;
    }

    /// <summary>Resolves <see cref="WipeDirection.RandomInOut"/> and <see cref="WipeDirection.RandomStraight"/> to one concrete direction for <paramref name="seed"/>; anything else passes through unchanged.</summary>
    public static WipeDirection Resolve(WipeDirection direction, int seed) => direction switch
    {
        WipeDirection.RandomInOut => Hash(0, 0, seed) < 0.5f ? WipeDirection.InToOut : WipeDirection.OutToIn,
        WipeDirection.RandomStraight => (WipeDirection)((int)(Hash(1, 0, seed) * 4f) % 4),
        _ => direction,
    };

    /// <summary>
    /// This depends on TopToBottom through OutToIn being declared in one contiguous range. Because
    /// "and" binds tighter than "or", Random is a separate alternative.
    /// </summary>
    private static bool TwoDimensional(WipeDirection direction) => direction is >= WipeDirection.TopToBottom and <= WipeDirection.OutToIn or WipeDirection.Random;

    /// <summary>A strip's place in the sweep, 0 (its fade starts first) to 1 (last), measured off the whole wipe's rect.</summary>
    public static float Order(WipeDirection direction, SKRect rect, SKRect cell, int col, int row, int seed)
    {
        // These are cell centres, so with 48 columns the first column reads about 0.0104 and the
        // order never reaches exactly 0 or 1.
        var orderX = rect.Width <= 0 ? 0f : (cell.MidX - rect.Left) / rect.Width;
        var orderY = rect.Height <= 0 ? 0f : (cell.MidY - rect.Top) / rect.Height;
        var dx = (orderX - 0.5f) * 2f;
        var dy = (orderY - 0.5f) * 2f;
        // Dividing by √2 maps the rect's corners to 1. The clamp absorbs float overshoot.
        var t = Math.Clamp(MathF.Sqrt(dx * dx + dy * dy) / MathF.Sqrt(2f), 0f, 1f);
        return direction switch
        {
            WipeDirection.LeftToRight => orderX,
            WipeDirection.RightToLeft => 1f - orderX,
            WipeDirection.TopToBottom => orderY,
            WipeDirection.BottomToTop => 1f - orderY,
            WipeDirection.InToOut => t,
            WipeDirection.OutToIn => 1f - t,
            WipeDirection.Random => Hash(col, row, seed),
            _ => orderX,
        };
    }

    /// <summary>A deterministic 0–1 value for a cell position under a seed — pure, so every frame draws the same strips.</summary>
    public static float Hash(int col, int row, int seed)
    {
        unchecked
        {
            // Multiplication binds tighter than ^, so each scaled coordinate is XORed in, and
            // overflow wraps.
            var h = col * 73856093 ^ row * 19349663 ^ seed * 83492791;
            // The uint casts make the shifts logical, so the sign bit is not smeared in.
            h = (h ^ (int)((uint)h >> 13)) * unchecked((int)0x5BD1E995);
            h ^= (int)((uint)h >> 15);
            // Keeping 24 bits fits a float's mantissa exactly and gives a value in [0, 1) that
            // never reaches 1. That keeps RandomStraight's ×4 at 3 or below.
            return (h & 0xFFFFFF) / (float)0x1000000;
        }
    }

    /// <summary>Ease-out over the band, so the face arrives fairly quickly and smooths out near the end.</summary>
    private static float Ease(float t) => 1f - (1f - t) * (1f - t);

    /// <summary>Where one strip draws, and how.</summary>
    /// <param name="Rect">The strip's bounds.</param>
    /// <param name="Alpha">How much of the incoming face shows here, 0–1.</param>
    /// <param name="Block">1 for full detail, larger for a coarser block size.</param>
    public readonly record struct WipeStrip(SKRect Rect, float Alpha, float Block);
}
