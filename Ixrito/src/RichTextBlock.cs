using System.ComponentModel;
using System.Text;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A read-only block of styled text — each contiguous piece carries its own
/// <see cref="RichTextStyle"/> (bold, link, inline code). Wraps greedily to the
/// layout width. Use it for prose and documentation viewers; for editable or
/// scrolling code use the editor component instead.
/// </summary>
public class RichTextBlock : UiElement
{
    private IReadOnlyList<RichTextRun> _runs = [];
    private string _text = "";
    private float _fontSize = 13f;
    private bool _wrap = true;

    /// <summary>
    /// -1 never lies within half a pixel of a real width, so it forces the next Layout to re-wrap.
    /// </summary>
    private float _wrappedWidth = -1f;
    private float _wrappedScale = 1f;
    private readonly List<Segment> _segments = [];
    private int _lineCount;
    private string? _pressedLink;
    private bool _selectable;
    private int _anchor = -1;
    private int _caret = -1;

    /// <summary>
    /// Convenience single unstyled run; assigning replaces <see cref="Runs"/>.
    /// Reading returns the concatenated run text.
    /// </summary>
    [Description("Convenience single unstyled run; assigning replaces Runs. Reading returns the concatenated run text.")]
    public string Text
    {
        get => _text;
        set
        {
            // Assigning text equal to the current concatenation returns early, so styled runs with
            // that same text keep their styles and the selection.
            if (_text == value)
            {
                return;
            }

            // Null or empty becomes no runs at all, never a zero-length run.
            Runs = string.IsNullOrEmpty(value)
                ? Array.Empty<RichTextRun>()
                : [new RichTextRun(value)];
        }
    }

    /// <summary>The styled content; assigning re-wraps.</summary>
    public IReadOnlyList<RichTextRun> Runs
    {
        get => _runs;
        set
        {
            _runs = value;
            // Cached so the Text getter and its equality check don't concatenate on every read.
            _text = string.Concat(value.Select(r => r.Text));
            _wrappedWidth = -1f; // force a re-wrap next Layout
            // The anchor and caret index the old text, so they can't carry over.
            ClearSelection();
        }
    }

    /// <summary>Text size in logical pixels.</summary>
    [Description("Text size in logical pixels.")]
    public float FontSize
    {
        get => _fontSize;
        set
        {
            if (_fontSize == value)
            {
                return;
            }

            _fontSize = value;
            _wrappedWidth = -1f;
        }
    }

    /// <summary>Line height as a multiple of the font size.</summary>
    [Description("Line height as a multiple of the font size.")]
    public float LineSpacing { get; set; } = 1.5f;

    /// <summary>
    /// Wraps text to the element's width. False keeps source lines intact
    /// (code blocks) and clips horizontally.
    /// </summary>
    [Description("Wraps text to the element's width. False keeps source lines intact (code blocks) and clips horizontally.")]
    public bool Wrap
    {
        get => _wrap;
        set
        {
            if (_wrap == value)
            {
                return;
            }

            _wrap = value;
            _wrappedWidth = -1f;
        }
    }

    /// <summary>
    /// Default text color for unstyled runs; null follows the theme
    /// (TextMuted, or TextDisabled when disabled).
    /// </summary>
    [Description("Default text color for unstyled runs; null follows the theme (TextMuted, or TextDisabled when disabled).")]
    public SKColor? Color { get; set; }

    /// <summary>
    /// Raised with the link URL when a <see cref="RichTextStyle.Link"/> run is
    /// clicked. Ixrito doesn't open the browser — the host does.
    /// </summary>
    public event Action<string>? LinkClicked;

    /// <summary>The wrapped line count (test/diagnostic access).</summary>
    public int LineCountForTest => _lineCount;

    /// <summary>
    /// Re-wraps only when the width moves by more than half a pixel or the font scale changes at
    /// all; every other layout reuses the segments as they are.
    /// </summary>
    public override void Layout()
    {
        // Re-wrap when the width or the global text scale changed.
        float scale = Theme.Current.Typography.FontScale;
        if (Math.Abs(Bounds.Width - _wrappedWidth) > 0.5f || scale != _wrappedScale)
        {
            WrapRuns();
        }

        float lineHeight = FontSize * scale * LineSpacing;
        // An empty block still takes one line's height. For example, FontSize 13 at scale 1 with
        // LineSpacing 1.5 gives 19.5 per line.
        float height = Math.Max(1, _lineCount) * lineHeight;
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, height));
        base.Layout();
    }

    /// <summary>
    /// Allow pointer selection and Cmd/Ctrl+C. Off by default.
    /// </summary>
    [Description("Allow pointer selection and Cmd/Ctrl+C. Off by default.")]
    public bool Selectable
    {
        get => _selectable;
        set
        {
            _selectable = value;
            // Focus is what lets the block receive the Cmd/Ctrl+C key event.
            IsFocusable = value;
            if (!value)
            {
                ClearSelection();
            }
        }
    }

    /// <summary>
    /// One source line per wrap line — joined without the separator the
    /// original space would be silently dropped from a selection — plus, per
    /// segment, the offset of its own start in that string.
    /// </summary>
    private (string Text, List<(Segment Segment, int Start)> Mapped) Render()
    {
        var sb = new StringBuilder();
        var mapped = new List<(Segment, int)>(_segments.Count);
        int line = 0;
        float lastRight = -1f;
        foreach (var s in _segments)
        {
            // Emits one newline per line passed, so blank lines from hard newlines keep their
            // place in the string.
            while (s.Line > line)
            {
                sb.Append('\n');
                line++;
                lastRight = -1f;
            }
            // A gap wider than half a pixel means the wrapper consumed spaces there. However many
            // there were, one space stands in for them. Runs that touch are joined with nothing
            // between them.
            if (lastRight >= 0f && s.X > lastRight + 0.5f)
            {
                sb.Append(' ');
            }

            // The offset is recorded before the text is appended, so it points at the segment's
            // first character.
            mapped.Add((s, sb.Length));
            sb.Append(s.Text);
            lastRight = s.X + s.Width;
        }
        return (sb.ToString(), mapped);
    }

    /// <summary>
    /// The selected text in source coordinates: wrap spaces between
    /// fragments of one line come back, wrap newlines aren't added.
    /// </summary>
    public string SelectedText
    {
        get
        {
            // A caret with no extent, or no press yet, selects nothing.
            if (_anchor < 0 || _caret < 0 || _anchor == _caret)
            {
                return "";
            }
            var (rendered, mapped) = Render();
            // A wrap line's newline stands for the space the wrapper consumed, so it copies as one.
            var chars = rendered.ToCharArray();
            foreach (var (seg, start) in mapped)
            {
                if (seg.Wrapped)
                {
                    chars[start - 1] = ' ';
                }
            }
            var text = new string(chars);
            // Clamped because the anchor and caret index this rendered string and can lie past its
            // end.
            int lo = Math.Clamp(Math.Min(_anchor, _caret), 0, text.Length);
            int hi = Math.Clamp(Math.Max(_anchor, _caret), 0, text.Length);
            return text[lo..hi];
        }
    }

    /// <summary>True while something is selected.</summary>
    public bool HasSelection => SelectedText.Length > 0;

    /// <summary>Drop the selection (re-wrap, new content, frozen by the fade).</summary>
    public void ClearSelection()
    {
        _anchor = -1;
        _caret = -1;
    }

    /// <summary>
    /// The character index (into the wrapped, joined source string) closest
    /// to a pointer, by measuring character widths per segment.
    /// </summary>
    private int IndexAt(SKPoint point)
    {
        if (_segments.Count == 0)
        {
            return 0;
        }
        var theme = Theme.Current;
        float lineHeight = _fontSize * theme.Typography.FontScale * LineSpacing;
        // Points above the block map to the first line and points below it to the last. _lineCount
        // is at least 1 here because segments exist.
        int line = Math.Clamp(
            (int)((point.Y - Bounds.Top) / Math.Max(1f, lineHeight)),
            0, _lineCount - 1);
        var (text, mapped) = Render();
        using var fonts = new FontSet(theme.Typography, _fontSize);
        int best = -1;
        foreach (var (seg, start) in mapped)
        {
            if (seg.Line != line)
            {
                continue;
            }
            var font = fonts.For(_runs[seg.RunIndex].Style);
            // c runs up to the length inclusive, so the position after a segment's last character
            // can be picked.
            for (int c = 0; c <= seg.Text.Length; c++)
            {
                float x = Bounds.Left + seg.X + font.MeasureText(seg.Text[..c]);
                // Segments are in left-to-right order, so this keeps the rightmost character
                // boundary at or left of the pointer.
                if (x <= point.X)
                {
                    best = start + c;
                }
            }
        }
        // On a blank line, or left of every segment on the line, this falls back to the start of
        // that line.
        return best >= 0 ? best : LineStart(text, line);

        static int LineStart(string text, int line)
        {
            int pos = 0;
            for (int i = 0; i < line; i++)
            {
                // If the string has fewer lines than asked for, the start of the last line found
                // is returned.
                int newline = text.IndexOf('\n', pos);
                if (newline < 0)
                {
                    return pos;
                }
                pos = newline + 1;
            }
            return pos;
        }
    }

    private void DrawSelection(SKCanvas canvas)
    {
        var theme = Theme.Current;
        float lineHeight = _fontSize * theme.Typography.FontScale * LineSpacing;
        using var selection = new SKPaint
        {
            Color = theme.Color.Selection,
            IsAntialias = true,
        };
        int lo = Math.Min(_anchor, _caret);
        int hi = Math.Max(_anchor, _caret);
        var (_, mapped) = Render();
        using var fonts = new FontSet(theme.Typography, _fontSize);
        foreach (var (seg, start) in mapped)
        {
            int segEnd = start + seg.Text.Length;
            // Skips segments entirely outside [lo, hi). Spaces between segments are never
            // highlighted.
            if (hi <= start || lo >= segEnd)
            {
                continue;
            }
            var font = fonts.For(_runs[seg.RunIndex].Style);
            int a = Math.Clamp(lo - start, 0, seg.Text.Length);
            int b = Math.Clamp(hi - start, 0, seg.Text.Length);
            float x0 = Bounds.Left + seg.X + font.MeasureText(seg.Text[..a]);
            float x1 = Bounds.Left + seg.X + font.MeasureText(seg.Text[..b]);
            if (x1 > x0)
            {
                canvas.DrawRect(SKRect.Create(x0, Bounds.Top + seg.Line * lineHeight, x1 - x0, lineHeight), selection);
            }
        }
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        if (_segments.Count == 0)
        {
            return;
        }
        if (HasSelection)
        {
            DrawSelection(canvas);
        }

        var theme = Theme.Current;
        float lineHeight = _fontSize * theme.Typography.FontScale * LineSpacing;
        using var fonts = new FontSet(theme.Typography, _fontSize);
        using var paint = new SKPaint { IsAntialias = true };
        var defaultColor = IsEffectivelyEnabled
            ? (Color ?? theme.Color.TextMuted)
            : theme.Color.TextDisabled;

        foreach (var segment in _segments)
        {
            var run = _runs[segment.RunIndex];
            var font = fonts.For(run.Style);
            float top = Bounds.Top + segment.Line * lineHeight;
            // Centre the text metrics in the line box — SKTextAlign.Left is
            // already the left edge, so only the vertical needs computing.
            float baseline = top + lineHeight / 2f - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            float x = Bounds.Left + segment.X;

            // The pill is drawn before the text so the text sits on top. It extends 3px past the
            // word on each side.
            if (run.Style.HasFlag(RichTextStyle.Code))
            {
                var pill = SKRect.Create(x - 3f, top + 1f, segment.Width + 6f, lineHeight - 2f);
                paint.Color = theme.Color.ControlDisabled;
                canvas.DrawRoundRect(pill, 3f, 3f, paint);
                paint.Color = theme.Color.Border;
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = 1f;
                canvas.DrawRoundRect(pill, 3f, 3f, paint);
                // The paint is shared by every segment, so the style goes back to fill before the
                // text and the next segment.
                paint.Style = SKPaintStyle.Fill;
            }

            // An explicit run colour wins, then link accent, which stays even when disabled. After
            // those come disabled, code muted and the block default.
            paint.Color = run.Color
                ?? (run.Style.HasFlag(RichTextStyle.Link)
                    ? theme.Color.AccentText
                    : IsEffectivelyEnabled ? (run.Style.HasFlag(RichTextStyle.Code) ? theme.Color.TextMuted : defaultColor) : theme.Color.TextDisabled);
            GlyphFallback.Draw(canvas, segment.Text, x, baseline, SKTextAlign.Left, font, paint);
            if (run.Style.HasFlag(RichTextStyle.Link))
            {
                paint.StrokeWidth = 1f;
                // The underline sits 2px below the baseline, in the text colour.
                canvas.DrawLine(x, baseline + 2f, x + segment.Width, baseline + 2f, paint);
            }
            if (run.Style.HasFlag(RichTextStyle.Strikethrough))
            {
                paint.StrokeWidth = 1f;
                float strikeY = top + lineHeight / 2f;
                canvas.DrawLine(x, strikeY, x + segment.Width, strikeY, paint);
            }
        }
    }

    protected internal override void OnPointerMove(PointerEvent e)
    {
        // Extends the selection only during a press that began on a selectable block.
        if (Selectable && IsPressed && _anchor >= 0)
        {
            _caret = IndexAt(e.Position);
        }
        Cursor = LinkAt(e.Position) is null ? CursorType.Arrow : CursorType.Hand;
    }

    protected internal override void OnClick()
    {
        // Raises the link that was under the pointer at press time.
        if (_pressedLink is { } url)
        {
            LinkClicked?.Invoke(url);
        }
        _pressedLink = null;
    }

    protected internal override void OnPointerDown(PointerEvent e)
    {
        if (Selectable)
        {
            // A press collapses the selection to one point. Link detection below still runs either
            // way.
            _anchor = _caret = IndexAt(e.Position);
        }
        _pressedLink = LinkAt(e.Position);
    }

    protected internal override bool OnKeyDown(KeyEvent e)
    {
        // Without a selection the key goes to the base class. With one it counts as handled even
        // when no clipboard is available.
        if (Selectable && e.Key == Key.C && e.IsShortcut && HasSelection)
        {
            Scene?.Clipboard?.SetText(SelectedText);
            return true;
        }
        return base.OnKeyDown(e);
    }

    /// <summary>The URL under a point, or null.</summary>
    private string? LinkAt(SKPoint p)
    {
        float lineHeight = _fontSize * Theme.Current.Typography.FontScale * LineSpacing;
        foreach (var segment in _segments)
        {
            var run = _runs[segment.RunIndex];
            // A hit needs both the Link flag and a URL. The gaps between a link's words are not
            // hits.
            if (run.LinkUrl is null || !run.Style.HasFlag(RichTextStyle.Link))
            {
                continue;
            }
            var rect = SKRect.Create(Bounds.Left + segment.X, Bounds.Top + segment.Line * lineHeight,
                segment.Width, lineHeight);
            if (rect.Contains(p))
            {
                return run.LinkUrl;
            }
        }
        return null;
    }

    private readonly record struct Segment(string Text, int RunIndex, int Line, float X, float Width, bool Wrapped = false);

    /// <summary>
    /// Greedy word wrap into per-fragment segments with measured x offsets.
    /// Hard newlines come through as their own lines.
    /// </summary>
    private void WrapRuns()
    {
        // Recorded before the early return, so an empty or zero-width block doesn't re-wrap on
        // every layout.
        _wrappedWidth = Bounds.Width;
        _wrappedScale = Theme.Current.Typography.FontScale;
        _segments.Clear();
        _lineCount = 0;
        // A zero width leaves no segments and a line count of 0; Layout still reserves one line.
        if (_runs.Count == 0 || Bounds.Width <= 0f)
        {
            return;
        }

        using var fonts = new FontSet(Theme.Current.Typography, _fontSize);

        // The line and pen carry across runs, so the next run continues on the same line.
        int line = 0;
        float x = 0f;
        for (int i = 0; i < _runs.Count; i++)
        {
            var run = _runs[i];
            if (run.Text.Length == 0)
            {
                continue;
            }
            var font = fonts.For(run.Style);
            float spaceWidth = GlyphFallback.Measure(" ", font);
            // "a\n\nb" splits into three pieces. The empty middle piece still advances a line, as
            // does a trailing newline.
            string[] lines = run.Text.Split('\n');
            for (int lineI = 0; lineI < lines.Length; lineI++)
            {
                if (lineI > 0)
                {
                    line++;
                    x = 0f;
                }
                string content = lines[lineI];
                if (content.Length == 0)
                {
                    continue;
                }
                // Without wrap, each source line is one segment of whatever width it measures.
                if (!_wrap)
                {
                    // Unwrapped — the whole line, clipped horizontally.
                    float width = GlyphFallback.Measure(content, font);
                    _segments.Add(new Segment(content, i, line, x, width));
                    x += width;
                    continue;
                }
                int pos = 0;
                while (pos < content.Length)
                {
                    // Each space advances the pen by one space width.
                    if (content[pos] == ' ')
                    {
                        // Trailing spaces are absorbed at the end of the line they follow. Only
                        // leading spaces of a hard line indent it.
                        x += spaceWidth;
                        pos++;
                        continue;
                    }
                    int end = content.IndexOf(' ', pos);
                    if (end < 0)
                    {
                        end = content.Length;
                    }
                    string word = content[pos..end];
                    float wordWidth = GlyphFallback.Measure(word, font);
                    // The x > 0 guard places a word wider than the whole width alone on its line,
                    // overflowing; words are never split.
                    bool wrapped = x > 0f && x + wordWidth > Bounds.Width;
                    if (wrapped)
                    {
                        line++;
                        x = 0f;
                    }
                    _segments.Add(new Segment(word, i, line, x, wordWidth, wrapped));
                    x += wordWidth;
                    pos = end;
                }
            }
        }
        // The index of the last line plus one.
        _lineCount = line + 1;
    }

    /// <summary>
    /// Font cache keyed by the font-relevant style flags, for one size; the
    /// fonts are disposed with the set.
    /// </summary>
    private sealed class FontSet(TypographyTokens typography, float size) : IDisposable
    {
        private readonly Dictionary<int, SKFont> _fonts = [];

        public SKFont For(RichTextStyle style)
        {
            // Styles that differ only in bits outside this mask share one cached font.
            int key = (int)style & 11;
            if (_fonts.TryGetValue(key, out var font))
            {
                return font;
            }
            // Code takes precedence over bold and italic and is sized 12/13 of the text, so 13
            // becomes 12.
            font = style.HasFlag(RichTextStyle.Code)
                ? typography.MonoFont(size * 12f / 13f)
                : style.HasFlag(RichTextStyle.Bold) && style.HasFlag(RichTextStyle.Italic)
                    ? typography.BoldItalicFont(size)
                    : style.HasFlag(RichTextStyle.Bold) ? typography.BoldFont(size)
                    : style.HasFlag(RichTextStyle.Italic) ? typography.ItalicFont(size)
                    : typography.Font(size);
            _fonts[key] = font;
            return font;
        }

        public void Dispose()
        {
            foreach (var font in _fonts.Values)
            {
                font.Dispose();
            }
        }
    }
}
