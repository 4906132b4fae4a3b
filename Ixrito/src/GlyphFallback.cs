using System.Collections.Concurrent;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The memo is process-wide and never evicts; entries stay until ResetCache.
/// </summary>
public static class GlyphFallback
{
    /// <summary>(family, style, codepoint) -> fallback typeface, or <c>null</c> when no installed family matched.</summary>
    private static readonly ConcurrentDictionary<Key, SKTypeface> Resolved = new();

    private static long _lookups;
    public static long Lookups => Interlocked.Read(ref _lookups);

    /// <summary>Clears the memo and the lookup counter.</summary>
    public static void ResetCache()
    {
        Resolved.Clear();
        Interlocked.Exchange(ref _lookups, 0);
    }

    /// <summary>
    /// Returns the typeface that should draw <paramref name="codepoint"/>, or <c>null</c> when the
    /// family already has a real glyph. The result is cached per (family, style, codepoint).
    /// </summary>
    public static SKTypeface? Resolve(SKFont font, int codepoint)
    {
        // Characters the font already has return before the memo, so they never add entries or
        // count as lookups.
        if (CanRender(font, codepoint)) return null;
        var typeface = font.Typeface;
        var style = typeface.FontStyle;
        var key = new Key(typeface.FamilyName, style.Weight, style.Width, style.Slant, codepoint);
        // A null match is cached too, so a missing glyph is not searched again until ResetCache.
        // Under contention the factory can run more than once per key, so Lookups may exceed the
        // entry count.
        return Resolved.GetOrAdd(key, static k => { Interlocked.Increment(ref _lookups); return SKFontManager.Default.MatchCharacter(k.Family, k.Weight, k.Width, k.Slant, null, k.Codepoint); });
    }

    /// <summary>
    /// Splits <paramref name="text"/> into maximal runs that each need the same typeface. A surrogate
    /// pair (planet glyph U+1FA90) is one glyph, not two.
    /// </summary>
    public static IReadOnlyList<Run> Segment(string text, SKFont font)
    {
        if (string.IsNullOrEmpty(text)) return [];

        var runs = new List<Run>();
        int runStart = 0;
        SKTypeface? current = null;
        bool started = false;

        for (int i = 0; i < text.Length;)
        {
            // An unpaired surrogate is taken as one char; CanRender accepts it, so it stays in the
            // font's own run.
            bool isSurrogatePair = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
            int codepoint = isSurrogatePair ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
            int charLength = isSurrogatePair ? 2 : 1;
            var fallback = Resolve(font, codepoint);
            // Example: "ab", one missing character, then "c" gives three runs: font, fallback,
            // font. A null current means the font's own typeface.
            if (!started) { current = fallback; started = true; }
            else if (!ReferenceEquals(fallback, current))
            {
                // Runs split on instance identity, so characters matched to distinct typeface
                // objects never share a run.
                runs.Add(new Run(text[runStart..i], current!));
                runStart = i;
                current = fallback;
            }
            i += charLength;
        }
        // Text is non-empty here, so the last run always holds at least one char.
        runs.Add(new Run(text[runStart..], current!));
        return runs;
    }

    /// <summary>True when the font's own typeface has a glyph for <paramref name="codepoint"/>.</summary>
    public static bool CanRender(SKFont font, int codepoint)
    {
        // A lone surrogate is not a codepoint of its own; it is drawn as-is with the font.
        if (codepoint is >= 0xD800 and <= 0xDFFF) return true;
        var glyphs = font.GetGlyphs(char.ConvertFromUtf32(codepoint));
        // Glyph id 0 is the missing-glyph placeholder.
        return glyphs.Length > 0 && glyphs[0] != 0;
    }

    /// <summary>Text width, switching typefaces per run — the reason <see cref="Draw"/> and <see cref="Measure"/> are twins.</summary>
    public static float Measure(string text, SKFont font)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Skips segmenting when every character has a glyph.
        if (!NeedsFallback(text, font)) return font.MeasureText(text);
        float width = 0;
        foreach (var run in Segment(text, font))
            if (run.Fallback is null) width += font.MeasureText(run.Text);
            else using (var f = Theme.Current.Typography.TextFont(run.Fallback, font.Size)) width += f.MeasureText(run.Text);
        return width;
    }

    public static void Draw(SKCanvas canvas, string text, float x, float baseline, SKTextAlign align, SKFont font, SKPaint paint)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (!NeedsFallback(text, font)) { canvas.DrawText(text, x, baseline, align, font, paint); return; }
        // Runs are drawn left-to-right from x, so width-aware alignment is applied by
        // starting the first run far enough left before walking forward.
        float width = Measure(text, font);
        // Example: width 40 at x 100 starts the pen at 80 when centered and at 60 when
        // right-aligned.
        float penX = align switch { SKTextAlign.Center => x - width / 2, SKTextAlign.Right => x - width, _ => x };
        foreach (var run in Segment(text, font))
        {
            // Each run advances the pen by its width in the font that drew it, matching Measure.
            if (run.Fallback is null) { canvas.DrawText(run.Text, penX, baseline, SKTextAlign.Left, font, paint); penX += font.MeasureText(run.Text); continue; }
            using var f = Theme.Current.Typography.TextFont(run.Fallback, font.Size);
            canvas.DrawText(run.Text, penX, baseline, SKTextAlign.Left, f, paint);
            penX += f.MeasureText(run.Text);
        }
    }

    public static bool NeedsFallback(string text, SKFont font)
    {
        for (int i = 0; i < text.Length;)
        {
            bool isSurrogatePair = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
            int codepoint = isSurrogatePair ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
            if (!CanRender(font, codepoint)) return true;
            i += isSurrogatePair ? 2 : 1;
        }
        return false;
    }

    private readonly record struct Key(string Family, int Weight, int Width, SKFontStyleSlant Slant, int Codepoint);

    public readonly record struct Run(string Text, SKTypeface Fallback);
}
