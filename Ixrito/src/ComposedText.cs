namespace Ixrito;

/// <summary>
/// A template may be <i>composed</i>: segments joined by the middle dot
/// <see cref="Separator"/> outside any placeholder braces. Each segment is
/// filled on its own; a segment that resolves to nothing, or to the same text
/// as the previous kept one, is skipped together with its separator, and a
/// separator is written only between kept segments. A template without the
/// separator is filled whole.
/// </summary>
public static class ComposedText
{
    /// <summary>A composition break in a template: a comma belongs to a spelled-out sentence already, so the middle dot carries the join.</summary>
    public const char Separator = '·';

    /// <summary>
    /// <paramref name="template"/> filled segment by segment with
    /// <paramref name="fill"/>, joined by the convention above. Segments whose
    /// fill is empty, or repeats the previous one, are dropped with their separator.
    /// </summary>
    public static string Compose(string template, Func<string, string> fill)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(fill);
        var segments = Split(template);
        // With no separator outside braces the whole template is filled untrimmed, so single
        // templates keep their exact spacing.
        if (segments.Count == 1) return fill(template);
        var output = new System.Text.StringBuilder();
        string? composed = null;
        foreach (var (separator, segment) in segments)
        {
            // Segments are trimmed after filling, so a fill of only whitespace counts as empty.
            var resolved = fill(segment).Trim();
            // Only the previous kept segment is compared, ordinally; repeats further back stay.
            // Example "a · a · b · a" gives "a · b · a".
            if (resolved.Length == 0 || string.Equals(resolved, composed, StringComparison.Ordinal)) continue;
            // The separator run that preceded this segment in the template is used, so spacing
            // around the dot is kept as written.
            if (composed is not null) output.Append(separator);
            output.Append(resolved);
            composed = resolved;
        }
        return output.ToString();
    }

    /// <summary>The segments split at separators <i>outside</i> placeholders, with the separator run preceding each (empty before the first).</summary>
    static List<(string Separator, string Segment)> Split(string template)
    {
        var segments = new List<(string, string)>();
        var depth = 0;
        int start = 0;
        var pending = "";
        for (var i = 0; i < template.Length; i++)
        {
            var character = template[i];
            if (character == '{') { depth++; continue; }
            // A stray closing brace outside any placeholder is ignored, so depth never goes
            // negative.
            if (character == '}' && depth > 0) { depth--; continue; }
            if (character != Separator || depth != 0) continue;
            // Whitespace on both sides of the dot is taken into the separator run and not into
            // either segment.
            var end = i;
            while (end > start && char.IsWhiteSpace(template[end - 1])) end--;
            var next = i + 1;
            while (next < template.Length && char.IsWhiteSpace(template[next])) next++;
            segments.Add((pending, template[start..end]));
            pending = template[end..next];
            start = next;
            // Jumps past the run of whitespace after the dot; the loop increment lands on next.
            i = next - 1;
        }
        segments.Add((pending, template[start..]));
        return segments;
    }
}
