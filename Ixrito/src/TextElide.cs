using System;
using System.Globalization;
using SkiaSharp;

namespace Ixrito;

/// <summary>Reusable single-line ellipsis fitting.
/// Walks grapheme clusters (text elements under StringInfo) so ZWJ clusters
/// split at the cluster, never mid-cluster.</summary>
public static class TextElide
{
    public const string Ellipsis = "…";

    /// <summary>Longest cluster prefix whose width + "…" fits.
    /// available &lt;= 0 returns null; available smaller than the ellipsis
    /// alone returns null; an empty or null input returns as-is.</summary>
    public static string Fit(string text, SKFont font, float available)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (available <= 0f) return null;
        if (GlyphFallback.Measure(text, font) <= available) return text;

        // The budget is the width left once the ellipsis is reserved. If nothing is left, the
        // result is null.
        float budget = available - GlyphFallback.Measure(Ellipsis, font);
        if (budget <= 0f) return null;

        int end = 0;
        float width = 0f;
        var iterator = StringInfo.GetTextElementEnumerator(text);
        while (iterator.MoveNext())
        {
            string cluster = (string)iterator.Current;
            float next = width + GlyphFallback.Measure(cluster, font);
            if (next > budget) break;
            width = next;
            end += cluster.Length;
        }
        // If not even the first cluster fits, the result is null rather than a lone "…".
        return end == 0 ? null : text[..end] + Ellipsis;
    }

    /// <summary>Like Fit, but prefers the latest word boundary whose
    /// width + "…" fits. Retries a shorter word prefix before a cluster cut;
    /// falls back to Fit when no word prefix fits.</summary>
    public static string FitAtWord(string text, SKFont font, float available)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (available <= 0f) return null;
        if (GlyphFallback.Measure(text, font) <= available) return text;

        float budget = available - GlyphFallback.Measure(Ellipsis, font);
        // Break points are tried from the last space backwards. A space at index 0 is never used,
        // since it would leave an empty prefix.
        for (int i = text.LastIndexOf(' '); i > 0; i = text.LastIndexOf(' ', i - 1))
        {
            // Trim any run of separator glyphs the word break left at the
            // end ("…" naively appended to "Falcon ," reads "Falcon ,…").
            string prefix = text[..i].TrimEnd(' ', ',', ';', ':', '…', '.');
            if (prefix.Length > 0 && GlyphFallback.Measure(prefix, font) <= budget) return prefix + Ellipsis;
        }
        // If no word prefix fits, for example with one long word, it falls back to a cut at a
        // cluster boundary.
        return Fit(text, font, available);
    }

    /// <summary>Width of text after Fit's elision. Zero exactly when Fit is
    /// null (even the ellipsis alone would be too wide).</summary>
    public static float FittedWidth(string text, SKFont font, float available)
    {
        string fitted = Fit(text, font, available);
        // Measures the elided string itself, ellipsis included, so callers can lay out the text
        // that actually draws.
        return fitted == null ? 0f : GlyphFallback.Measure(fitted, font);
    }
}
