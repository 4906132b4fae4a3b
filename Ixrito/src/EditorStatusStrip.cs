/*
 * A status line for a text editor: the caret position, indent, encoding and language on the left,
 * and a problem count with a marker on the right. Segments builds the left-hand texts, skipping a
 * zero indent or an empty label; ProblemText turns the count into words. OnDraw places the problem
 * text first and then fills segments left to right only until they would reach its marker.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

public class EditorStatusStrip : UiElement
{
    [Description("1-based caret line.")]
    public int Line { get; set; } = 1;

    [Description("1-based caret column.")]
    public int Column { get; set; } = 1;

    [Description("Indent width in spaces, shown as \"Spaces: N\". 0 hides the segment.")]
    public int IndentSpaces { get; set; } = 2;

    [Description("Encoding label, e.g. UTF-8. Empty hides the segment.")]
    public string Encoding { get; set; } = "UTF-8";

    [Description("Language label, e.g. JSON. Empty hides the segment.")]
    public string Language { get; set; } = "JSON";

    [Description("Errors blocking a save. 0 reads \"no problems\" in the pass colour.")]
    public int ProblemCount { get; set; }

    /// <summary>
    /// Zero and negative counts both read "no problems"; for example, 1 gives "1 problem" and 3
    /// gives "3 problems".
    /// </summary>
    public string ProblemText => ProblemCount switch
    {
        <= 0 => "no problems",
        1 => "1 problem",
        var count => $"{count} problems",
    };

    public IReadOnlyList<string> Segments
    {
        get
        {
            // The caret segment is always first and always present; the others are optional.
            var segments = new List<string> { $"Ln {Line}, Col {Column}" };
            if (IndentSpaces > 0)
            {
                segments.Add($"Spaces: {IndentSpaces}");
            }
            if (Encoding.Length > 0)
            {
                segments.Add(Encoding);
            }
            if (Language.Length > 0)
            {
                segments.Add(Language);
            }
            return segments;
        }
    }

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 11.5f;

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        using var font = theme.Typography.Font(FontSize);
        using var paint = new SKPaint { IsAntialias = true, Color = theme.Color.TextMuted };

        // The baseline is set about a third of the font size below the middle, not from font
        // metrics.
        var baseline = Bounds.MidY + font.Size * 0.35f;
        var healthy = ProblemCount <= 0;
        var problems = ProblemText;
        var right = Bounds.Right - 14f;

        // Segments fill left to right while they fit; the problem text keeps
        // its right edge (colour stays the problem marker).
        const float indicatorGap = 10f;
        // The marker's centre x sits 10 px left of the right-aligned problem text. Segments must
        // end a further 10 px before it.
        var indicatorLeft = right - font.MeasureText(problems) - indicatorGap;
        var cursor = Bounds.Left + 14f;
        foreach (var segment in Segments)
        {
            var width = font.MeasureText(segment);
            // The first segment that does not fit stops the loop, so no later, shorter segment is
            // drawn after a gap.
            if (cursor + width > indicatorLeft - 10f)
            {
                break;
            }

            canvas.DrawText(segment, cursor, baseline, SKTextAlign.Left, font, paint);
            // Segments are spaced 22 px apart.
            cursor += width + 22f;
        }

        // The same paint is reused for the problem text and the healthy dot, so both share one
        // colour.
        paint.Color = healthy ? theme.Color.StatusPassText : theme.Color.StatusFail;
        canvas.DrawText(problems, right, baseline, SKTextAlign.Right, font, paint);

        var iconCenterX = indicatorLeft;
        if (healthy)
        {
            // Healthy shows a filled 3.5 px-radius dot. Otherwise a 7 × 7 px stroked cross is
            // drawn in the fail colour.
            canvas.DrawCircle(iconCenterX, Bounds.MidY, 3.5f, paint);
        }
        else
        {
            using var mark = new SKPaint
            {
                Color = paint.Color,
                StrokeWidth = 1.4f,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
            };
            const float radius = 3.5f;
            canvas.DrawLine(iconCenterX - radius, Bounds.MidY - radius, iconCenterX + radius, Bounds.MidY + radius, mark);
            canvas.DrawLine(iconCenterX - radius, Bounds.MidY + radius, iconCenterX + radius, Bounds.MidY - radius, mark);
        }
    }
}
