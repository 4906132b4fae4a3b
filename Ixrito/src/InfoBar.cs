using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

public enum InfoBarSeverity { Info, Success, Warning, Error, Informational = Info, Information = Info, Critical = Error }

/// <summary>
/// A contextual notification strip: a tinted bar with a severity glyph, a title,
/// a message, and an optional close button. Unlike a dialog it is non-modal — place
/// it at the top of a page to announce a condition, or let it overlay via ZStack.
/// Closable bars fire <see cref="InfoBar.Closed"/> and set IsOpen false; re-open by
/// setting IsOpen back to true.
/// </summary>
public class InfoBar : UiElement
{
    private const float PadX = 16f;
    private const float GlyphSize = 17f;
    private const float PadY = 11f;
    private const float MinHeight = 34f;

    private float _lastPressX;

    [Description("Short bold-ish lead text.")]
    public string Title { get; set; } = "";
    [Description("Message after the title. Single line and truncating unless WrapMessage is set.")]
    public string Message { get; set; } = "";
    [Description("Visual tone and glyph: Info, Success, Warning, or Error.")]
    public InfoBarSeverity Severity { get; set; } = InfoBarSeverity.Info;
    [Description("Shows a trailing ✕ that closes the bar.")]
    public bool IsClosable { get; set; } = true;
    [Description("Whether the bar is visible; the ✕ sets this false.")]
    public bool IsOpen { get; set; } = true;
    [Description("Wrap the message across multiple lines instead of clipping it. Size with MeasuredHeight.")]
    public bool WrapMessage { get; set; }
    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    [Description("Raised when the ✕ closes the bar.")]
    public event Action? Closed;

    private float CloseZoneLeft => Bounds.Right - PadX - GlyphSize - 6f;

    public override void Layout()
    {
        // A parked bar keeps its current bounds. Otherwise a closed bar collapses to zero height,
        // so siblings below it move up.
        if (!IsParked)
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, IsOpen ? MeasuredHeight(Bounds.Width) : 0f));
        base.Layout();
    }

    /// <summary>Height this bar wants at <paramref name="width"/> — at least one line, more when WrapMessage is on.</summary>
    public float MeasuredHeight(float width)
    {
        using var font = Theme.Current.Typography.Font(FontSize);
        var lineHeight = font.Spacing;
        // Unwrapped bars always measure as one line. Overlong text is clipped at draw time
        // instead.
        int lines = WrapMessage ? WrapLines(TextWidth(width), font).Count : 1;
        // For example, 2 wrapped lines at a 16px spacing give 2*16 + 22 = 54. A single line never
        // goes below MinHeight (34).
        return MathF.Max(MinHeight, lines * lineHeight + PadY * 2);
    }

    /// <summary>Horizontal room left for the title/message after padding, glyph, and close button.</summary>
    private float TextWidth(float width)
    {
        // The 23 reserves the ✕ glyph plus its gap. It only applies when the bar is closable.
        float reserved = PadX + (IsClosable ? 23f : 0f);
        // At width 300, closable: 300 - 16 - 17 - 12 - (16 + 23) = 216. The result is clamped to 0
        // on very narrow bars.
        return MathF.Max(0f, width - PadX - GlyphSize - 12f - reserved);
    }

    /// <summary>Greedy word wrap across Title and Message. Each line carries how many of its leading characters are Title, so rendering can keep the title bold on any number of lines.</summary>
    private List<(string Text, int TitleChars)> WrapLines(float width, SKFont font)
    {
        // Title and message words go into one stream, so the message can start on the same line
        // the title ends on.
        var titleWords = Title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var messageWords = Message.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var words = titleWords.Concat(messageWords).ToArray();

        var lines = new List<(string Text, int TitleChars)>();
        // With no words or no room, the bar still gets one line. TitleChars is Title.Length, so an
        // empty title yields 0 and the message is drawn muted.
        if (words.Length == 0 || width <= 0f)
        {
            lines.Add((Title.Length > 0 ? Title : Message, Title.Length));
            return lines;
        }

        var current = words[0];
        // `count` is the number of words consumed so far. While it is below the title word count,
        // the word at index `count` is still a title word.
        int currentTitle = titleWords.Length > 0 ? words[0].Length : 0;
        int count = 1;
        for (int i = 1; i < words.Length; i++)
        {
            var candidate = current + " " + words[i];
            if (GlyphFallback.Measure(candidate, font) <= width)
            {
                current = candidate;
                // Once a line crosses from title into message words, currentTitle stops growing.
                // The prefix then marks where the bold part ends.
                if (count < titleWords.Length) currentTitle = candidate.Length;
                count++;
            }
            else
            {
                // A single word wider than the width is never broken. It gets its own line and may
                // overflow.
                lines.Add((current, currentTitle));
                current = words[i];
                // A line that starts with a message word has no bold prefix.
                currentTitle = count < titleWords.Length ? words[i].Length : 0;
                count++;
            }
        }
        lines.Add((current, currentTitle));
        return lines;
    }

    public override bool HitTest(SKPoint point) => IsOpen && base.HitTest(point);

    protected internal override void OnClick()
    {
        // OnClick carries no position, so the x recorded at pointer-down decides whether the press
        // landed on the ✕.
        if (!IsClosable || _lastPressX < CloseZoneLeft) return;
        IsOpen = false;
        Closed?.Invoke();
    }

    /// <summary>
    /// This only records the x. Closing waits for the click so a press dragged off the bar doesn't
    /// close it.
    /// </summary>
    protected internal override void OnPointerDown(PointerEvent e) => _lastPressX = e.Position.X;

    // Severity tints the bar's fill by blending the accent into the theme surface at a
    // low opacity — a soft wash rather than a saturated block; the glyph and bold title
    // carry the full semantic color, the message stays neutral.
    private (SKColor Fill, SKColor Accent, IconGlyph Glyph) Palette(ThemeData theme) => Severity switch
    {
        InfoBarSeverity.Success => (Blend(theme, new SKColor(0xFF22A55A)), new SKColor(0xFF22A55A), IconGlyph.Check),
        InfoBarSeverity.Warning => (Blend(theme, new SKColor(0xFFE0A800)), new SKColor(0xFFE0A800), IconGlyph.Warning),
        InfoBarSeverity.Error => (Blend(theme, new SKColor(0xFFD2354B)), new SKColor(0xFFD2354B), IconGlyph.Error),
        _ => (Blend(theme, theme.Color.Accent), theme.Color.Accent, IconGlyph.Info),
    };

    // 14% is visible enough to read the tint against the surface in either theme while
    // still letting the (non-colored) message text and the border define the bar.
    private static SKColor Blend(ThemeData theme, SKColor strong) => Animation.Lerp(theme.Color.Surface, strong, 0.14f);

    protected override void OnDraw(SKCanvas canvas)
    {
        // A closed bar draws nothing and also fails HitTest.
        if (!IsOpen) return;
        var theme = Theme.Current;
        var (fill, accent, glyph) = Palette(theme);

        using var paint = new SKPaint { Color = fill, IsAntialias = true };
        canvas.DrawRoundRect(Bounds, theme.CornerRadius.Medium, theme.CornerRadius.Medium, paint);

        // A 1px hairline in a half-strength accent gives the soft tint an unambiguous edge.
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1f;
        paint.Color = Animation.Lerp(theme.Color.Border, accent, 0.5f);
        canvas.DrawRoundRect(Bounds, theme.CornerRadius.Medium, theme.CornerRadius.Medium, paint);

        float x = Bounds.Left + PadX;
        // Multi-line wrapped bars pin the glyph beside the first line. Single-line bars centre it
        // vertically.
        float glyphY = WrapMessage && Bounds.Height > MinHeight + 4f ? Bounds.Top + PadY + 1f : Bounds.MidY - GlyphSize / 2;
        IconRenderer.Draw(canvas, glyph,
            SKRect.Create(x, glyphY, GlyphSize, GlyphSize),
            accent, 1.7f);
        x += GlyphSize + 12f;

        using var font = theme.Typography.Font(FontSize);
        if (WrapMessage)
        {
            var lines = WrapLines(TextWidth(Bounds.Width), font);
            // Ascent is negative in SkiaSharp, so subtracting it turns a line's top into its
            // baseline. A lone wrapped line is centred like the unwrapped layout.
            float lineY = (lines.Count > 1 ? Bounds.Top + PadY : Bounds.MidY - font.Spacing / 2) - font.Metrics.Ascent;
            using var titlePaint = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
            using var messagePaint = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
            foreach (var (text, titleChars) in lines)
            {
                if (titleChars <= 0)
                    canvas.DrawText(text, x, lineY, SKTextAlign.Left, font, messagePaint);
                else if (titleChars >= text.Length)
                    canvas.DrawText(text, x, lineY, SKTextAlign.Left, font, titlePaint);
                else
                {
                    var bold = text[..titleChars];
                    canvas.DrawText(bold, x, lineY, SKTextAlign.Left, font, titlePaint);
                    // The +1 skips the space that joined the last title word to the first message
                    // word. The 12px gap replaces that space, matching the unwrapped
                    // title-to-message spacing.
                    canvas.DrawText(text[(titleChars + 1)..], x + GlyphFallback.Measure(bold, font) + 12f, lineY, SKTextAlign.Left, font, messagePaint);
                }
                lineY += font.Spacing;
            }
            DrawClose(canvas, theme);
            return;
        }

        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        canvas.Save();
        // The clip stops a long title or message from running under the ✕ zone.
        canvas.ClipRect(new SKRect(x, Bounds.Top, CloseZoneLeft - 6f, Bounds.Bottom));
        if (Title.Length > 0)
        {
            using var titlePaint = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
            canvas.DrawText(Title, x, baseline, SKTextAlign.Left, font, titlePaint);
            // The message starts 12px after the title, or at the glyph edge when there is no
            // title.
            x += font.MeasureText(Title) + 12f;
        }
        if (Message.Length > 0)
        {
            using var messagePaint = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
            canvas.DrawText(Message, x, baseline, SKTextAlign.Left, font, messagePaint);
        }
        canvas.Restore();
        DrawClose(canvas, theme);
    }

    private void DrawClose(SKCanvas canvas, ThemeData theme)
    {
        if (!IsClosable) return;
        IconRenderer.Draw(canvas, IconGlyph.Close,
            SKRect.Create(Bounds.Right - PadX - GlyphSize, Bounds.MidY - GlyphSize / 2, GlyphSize, GlyphSize),
            theme.Color.TextMuted, 1.5f);
    }
}
