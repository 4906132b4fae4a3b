using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// A blade's one descriptive line (or a header's subhead): muted text that wraps to the width it
/// is given and reports its <see cref="Lines"/>, so the band it sits in can grow a row per line.
/// Before its first layout it wraps against the grid it was placed in.
/// </summary>
public sealed class BladeSummary : TextBlock
{
    private readonly Grid _host;

    /// <param name="host">The grid the summary is placed in; its width stands in for the summary's
    /// own until the summary has been laid out.</param>
    public BladeSummary(Grid host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
    }

    /// <summary>The wrapped lines: those of the last layout, or — before one, or after the text
    /// changed — the text wrapped against the host grid's inner width.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            if (LinesForTest.Count > 0 && string.Join(" ", LinesForTest) == Collapse(Text)) return LinesForTest;
            var width = Bounds.Width > 0 ? Bounds.Width : _host.Bounds.Width - 2f * _host.Padding;
            return Wrap(Text, width);
        }
    }

    private static string Collapse(string text) =>
        string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private List<string> Wrap(string text, float width)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text)) return lines;
        using var font = Bold ? Theme.Current.Typography.BoldFont(FontSize) : Theme.Current.Typography.Font(FontSize);
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                // A width not yet known (zero or less) keeps each paragraph on one line.
                if (line.Length > 0 && width > 0 && GlyphFallback.Measure(candidate, font) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = candidate;
            }
            lines.Add(line);
        }
        return lines;
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        // The colour is read at every draw, so a theme switch repaints the line.
        Color = Theme.Current.Color.TextMuted;
        base.OnDraw(canvas);
    }
}
