namespace Ixrito;

public static class JsonFolding
{
    /// <summary>
    /// All foldable <c>{}</c>/<c>[]</c> regions in <paramref name="text"/>, outermost first.
    /// Same-line pairs (<c>[]</c> on one row) are dropped — there is nothing to hide;
    /// multi-line empties like <c>{\n}</c> keep their start line so the marker still shows.
    /// Bracket scanning skips strings (with escapes) and comments so <c>{</c> inside either
    /// never opens a region.
    /// </summary>
    public static IReadOnlyList<FoldRegion> Regions(string text)
    {
        var raw = new List<FoldRegion>();
        var stack = new Stack<(int Line, char Open)>();
        int line = 0;
        bool inString = false, escaped = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // `escaped` is only set inside a string, so this skips exactly the character after a
            // backslash.
            if (escaped) { escaped = false; continue; }
            if (inString)
            {
                if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
                else if (c == '\n') { inString = false; line++; } // unterminated string: don't swallow the rest
                continue;
            }

            if (c == '/' && i + 1 < text.Length)
            {
                // The scan stops on the '\n' itself. The line is counted here, and the loop's i++
                // steps past the newline so it isn't counted twice.
                if (text[i + 1] == '/') { while (i < text.Length && text[i] != '\n') i++; if (i < text.Length) line++; continue; }
                if (text[i + 1] == '*') { i += 2; while (i + 1 < text.Length && !(text[i] == '*' && text[i + 1] == '/')) { if (text[i] == '\n') line++; i++; } i++; continue; }
            }

            switch (c)
            {
                case '\n': line++; break;
                case '"': inString = true; break;
                case '{' or '[': stack.Push((line, c)); break;
                // A closer pops the most recent opener of either kind. A closer with nothing open
                // is ignored.
                case '}' or ']':
                    if (stack.Count > 0)
                    {
                        var (startLine, open) = stack.Pop();
                        // A pair that opens and closes on the same line produces no region.
                        if (line > startLine) raw.Add(new FoldRegion(startLine, line, open));
                    }
                    break;
            }
        }

        // Deterministic order regardless of which token closed first.
        var ordered = new List<FoldRegion>(raw.OrderBy(r => r.StartLine).ThenByDescending(r => r.EndLine));
        return ordered;
    }

    /// <summary>Region whose opening line is <paramref name="line"/>, if any — what a fold chevron shows.</summary>
    public static FoldRegion? RegionStartingAt(IReadOnlyList<FoldRegion> regions, int line)
    {
        // Given the ordering from Regions, this returns the outermost region that starts on the
        // line.
        foreach (var r in regions)
            if (r.StartLine == line) return r;
        return null;
    }

    /// <summary>Visible entries of the fold display: document lines in order; a collapsed region keeps its opening line and hides the rest through its closing line.</summary>
    public static IReadOnlyList<int> VisibleLines(int lineCount, IReadOnlyList<FoldRegion> regions, IReadOnlySet<int> collapsed)
    {
        var visible = new List<int>(lineCount);
        for (int line = 0; line < lineCount; line++)
        {
            visible.Add(line);
            if (collapsed.Contains(line) && RegionStartingAt(regions, line) is { } r)
                line = r.EndLine; // loop ++ resumes at EndLine + 1
        }
        return visible;
    }

    /// <summary>Inline replacement shown where a collapsed region's contents were removed.</summary>
    public static string Placeholder(FoldRegion region) =>
        $"{region.Open} ⋯ {region.HiddenLines} line{(region.HiddenLines == 1 ? "" : "s")} ⋯ {region.Close}";
}
