/*
 * Two SkiaSharp UI elements take their fonts, font scale and colors from Theme.Current each time
 * they lay out or draw. TextBlock word-wraps its text into a cached list of lines during Layout
 * and sets its height from the line count. Its hit-testing, selection painting and drawing all
 * walk those same lines, and its selection offsets index into the lines joined by newlines.
 * TextBox is a single-line editable field that keeps a caret and an anchor index into its text.
 * Pointer, typing and key handlers route edits through SetText and caret moves through SetCaret,
 * and drawing scrolls horizontally so the caret stays inside the padded inner area.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SkiaSharp;

namespace Ixrito;

/// <summary>A text label that wraps its text to the available width and reports the resulting height.</summary>
public class TextBlock : UiElement
{
    private string _text = "";
    /// <summary>The text to display; wraps to the element's width.</summary>
    [Description("The text to display; wraps to the element's width.")]
    public string Text
    {
        get => _text;
        set
        {
            // An unchanged value returns early, so the wrap cache and any selection survive a
            // repeated assignment.
            if (_text == value) return;
            _text = value;
            // Setting -1 forces the next Layout to rewrap, because any real width of zero or more
            // differs from -1 by more than the half-pixel tolerance.
            _wrappedWidth = -1f;
            // Selection offsets point into the old wrapped text, so they are dropped.
            ClearSelection();
        }
    }

    private float _fontSize = 13f;
    /// <summary>
    /// The width and font scale of the last Wrap; Layout compares against them to skip rewrapping
    /// when neither has changed.
    /// </summary>
    private float _wrappedWidth = -1f;
    private float _wrappedScale = 1f;
    /// <summary>
    /// One entry per visual line; an empty paragraph contributes "".
    /// </summary>
    private readonly List<string> _lines = new List<string>();
    /// <summary>Text size in logical pixels.</summary>
    [Description("Text size in logical pixels.")]
    public float FontSize
    {
        get => _fontSize;
        set
        {
            if (_fontSize == value) return;
            _fontSize = value;
            _wrappedWidth = -1f;
        }
    }

    /// <summary>Text color; null follows the theme (TextMuted, or TextDisabled when disabled).</summary>
    [Description("Text color; null follows the theme (TextMuted, or TextDisabled when disabled).")]
    public SKColor? Color { get; set; }

    /// <summary>Line height as a multiple of the font size.</summary>
    [Description("Line height as a multiple of the font size.")]
    public float LineSpacing { get; set; } = 1.4f;

    /// <summary>Where each wrapped line sits inside the block's width: Start (default), Center or End. Stretch reads as Start.</summary>
    [Description("Where each wrapped line sits inside the block's width: Start (default), Center or End. Stretch reads as Start.")]
    public Alignment TextAlignment { get; set; } = Alignment.Start;

    /// <summary>Bold weight — the designs' hierarchy (titles, card headers). Uses the theme's BoldTypeface.</summary>
    [Description("Bold weight — the designs' hierarchy (titles, card headers). Uses the theme's BoldTypeface.")]
    public bool Bold { get; set; }

    /// <summary>Extra pixels between glyphs — small-caps section labels want ~1.2px (the designs' +0.10em tracking). 0 = normal.</summary>
    [Description("Extra pixels between glyphs — small-caps section labels want ~1.2px (the designs' +0.10em tracking). 0 = normal.")]
    public float Tracking { get; set; }

    /// <summary>The left of a line given this block's TextAlignment and measured width — Start/Stretch at Bounds.Left, Center at its middle, End at its right. The hit-test, selection and draw paths share it, so a selection sits where the lines do.</summary>
    private float LineLeft(string line, SKFont font)
    {
        // Start and Stretch need no measuring, since every line begins at the left edge.
        if (TextAlignment is Alignment.Start or Alignment.Stretch) return Bounds.Left;
        // Tracking adds one gap fewer than the character count: a 5-character line with Tracking
        // 1.2 gains 4 × 1.2 = 4.8px.
        float width = GlyphFallback.Measure(line, font) + (Tracking > 0 && line.Length > 0 ? Tracking * (line.Length - 1) : 0f);
        // Free space is clamped at zero, so a line wider than the block starts at Bounds.Left
        // rather than left of it. With width 100 and a line of 60, Center gives Left + 20 and End
        // gives Left + 40.
        float free = System.Math.Max(0f, Bounds.Width - width);
        return TextAlignment == Alignment.Center ? Bounds.Left + free / 2f : Bounds.Left + free;
    }

    private bool _selectable;
    /// <summary>Allow pointer selection and Cmd/Ctrl+C. Off by default — most TextBlocks are labels.</summary>
    [Description("Allow pointer selection and Cmd/Ctrl+C. Off by default — most TextBlocks are labels.")]
    public bool Selectable
    {
        get => _selectable;
        // Focusability follows Selectable so the block can receive the copy shortcut; turning it
        // off also drops any selection.
        set { _selectable = value; IsFocusable = value; if (!value) ClearSelection(); }
    }

    // Indices are UTF-16 offsets into the wrapped text, including '\n' for explicit newlines.
    private int _anchor = -1;
    /// <summary>
    /// -1 marks an unset endpoint. The anchor is where the pointer went down, and the caret follows
    /// the drag.
    /// </summary>
    private int _caret = -1;
    /// <summary>
    /// Rebuilt on every access. Joining with '\n' counts one offset per line break, matching the +1
    /// steps in IndexAt and DrawSelection.
    /// </summary>
    private string Rendered => string.Join("\n", _lines);
    public string SelectedText
    {
        get
        {
            // Empty when either endpoint is unset or both sit at the same offset.
            if (_anchor < 0 || _caret < 0 || _anchor == _caret) return "";
            string t = Rendered;
            // Clamping guards against offsets past the end, since a rewrap at another width
            // changes the lines without clearing the selection.
            int a = System.Math.Clamp(System.Math.Min(_anchor, _caret), 0, t.Length);
            int b = System.Math.Clamp(System.Math.Max(_anchor, _caret), 0, t.Length);
            return t[a..b];
        }
    }
    /// <summary>
    /// Builds the joined text each time it is read, including once per draw.
    /// </summary>
    public bool HasSelection => SelectedText.Length > 0;
    public IReadOnlyList<string> LinesForTest => _lines;
    public int LineCountForTest => _lines.Count;
    public void ClearSelection() { _anchor = -1; _caret = -1; }

    public override void Layout()
    {
        float scale = Theme.Current.Typography.FontScale;
        // Width changes of half a pixel or less do not rewrap; Text and FontSize changes force a
        // rewrap through the -1 width.
        if (System.Math.Abs(Bounds.Width - _wrappedWidth) > 0.5f || scale != _wrappedScale) Wrap();
        // Empty text still reserves one line. Three lines at 13px, scale 1 and spacing 1.4 give 3
        // × 13 × 1.4 = 54.6px.
        float lineHeight = System.Math.Max(1, _lines.Count) * _fontSize * scale * LineSpacing;
        // Keeps the assigned position and width and sets only the height.
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, lineHeight));
        base.Layout();
    }

    // Hit testing, selection and drawing all derive the line's x from the same
    // LineLeft, so the selection sits where the line draws.

    protected internal override void OnPointerDown(PointerEvent e)
    {
        // When not selectable, the event passes through without touching the selection.
        if (!Selectable) { base.OnPointerDown(e); return; }
        // A press collapses both endpoints to the clicked offset; later moves extend from here.
        _anchor = _caret = IndexAt(e.Position);
        base.OnPointerDown(e);
    }

    protected internal override void OnPointerMove(PointerEvent e)
    {
        // The selection only extends while the press that set the anchor is still held.
        if (Selectable && IsPressed && _anchor >= 0) _caret = IndexAt(e.Position);
        base.OnPointerMove(e);
    }

    protected internal override bool OnKeyDown(KeyEvent e)
    {
        if (Selectable && e.Key == Key.C && e.IsShortcut && HasSelection)
        {
            // A missing scene or clipboard skips the copy, but the key is still reported as
            // handled.
            Scene?.Clipboard?.SetText(SelectedText);
            return true;
        }
        return base.OnKeyDown(e);
    }

    // Nearest character boundary to an x (rounding to the nearer edge), clipped
    // at both ends, so dragging past the right edge selects to the line's end
    // and OnPointerMove keeps growing the selection.
    private int IndexAt(SKPoint point)
    {
        // Half of the next character's width, so the boundary flips at that character's midpoint;
        // past the end it adds nothing.
        static float HalfGlyph(SKFont font, string text, int l)
            => l < text.Length ? font.MeasureText(text[l].ToString()) / 2f : 0;

        // With no lines, every point maps to offset 0.
        if (_lines.Count == 0) return 0;
        float lh = _fontSize * Theme.Current.Typography.FontScale * LineSpacing;
        int line = System.Math.Clamp((int)((point.Y - Bounds.Top) / System.Math.Max(1f, lh)), 0, _lines.Count - 1);
        using var font = Bold ? Theme.Current.Typography.BoldFont(_fontSize) : Theme.Current.Typography.Font(_fontSize);
        string text = _lines[line];
        int chars = text.Length;
        // Takes the first boundary whose prefix width plus half the next glyph reaches x. For "ab"
        // with 8px glyphs and x = 10: l=0 gives 4 (too small), l=1 gives 8 + 4 = 12, so the result
        // is 1. If no boundary reaches x, chars stays at the line length.
        for (int l = 0; l <= text.Length; l++)
            if (LineLeft(text, font) + font.MeasureText(text[..l]) + HalfGlyph(font, text, l) >= point.X)
            {
                chars = l;
                break;
            }
        int index = chars;
        // Converts to an offset into the joined text by adding each earlier line's length plus one
        // for its newline.
        for (int i = 0; i < line; i++) index += _lines[i].Length + 1;
        return index;
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        if (_lines.Count == 0) return;
        // The selection is painted first so the glyphs draw over it.
        if (HasSelection) DrawSelection(canvas);
        var theme = Theme.Current;
        using var font = Bold ? theme.Typography.BoldFont(_fontSize) : theme.Typography.Font(_fontSize);
        // A disabled element ignores Color and uses the disabled text color.
        var color = (IsEffectivelyEnabled ? Color ?? theme.Color.TextMuted : theme.Color.TextDisabled);
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        float lineHeight = _fontSize * Theme.Current.Typography.FontScale * LineSpacing;
        // Skia's ascent is negative, so subtracting half of ascent plus descent centres the glyphs
        // on the middle of the first line's box.
        float y = Bounds.Top + lineHeight / 2f - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        foreach (string line in _lines)
        {
            // With tracking, each grapheme cluster is drawn and advanced separately (its width
            // plus Tracking), so multi-char clusters are never split.
            if (Tracking > 0)
            {
                float x = LineLeft(line, font);
                var graphemes = System.Globalization.StringInfo.GetTextElementEnumerator(line);
                while (graphemes.MoveNext())
                {
                    string grapheme = (string)graphemes.Current;
                    GlyphFallback.Draw(canvas, grapheme, x, y, SKTextAlign.Left, font, paint);
                    x += GlyphFallback.Measure(grapheme, font) + Tracking;
                }
            }
            else
                GlyphFallback.Draw(canvas, line, LineLeft(line, font), y, SKTextAlign.Left, font, paint);
            // Each line advances one line height, matching the height that Layout reserved.
            y += lineHeight;
        }
    }

    private void DrawSelection(SKCanvas canvas)
    {
        var theme = Theme.Current;
        using var font = Bold ? theme.Typography.BoldFont(_fontSize) : theme.Typography.Font(_fontSize);
        using var paint = new SKPaint { Color = theme.Color.Selection, IsAntialias = true };
        float lineHeight = _fontSize * Theme.Current.Typography.FontScale * LineSpacing;
        int a = System.Math.Min(_anchor, _caret), b = System.Math.Max(_anchor, _caret);
        // start is the joined-text offset of the current line's first character.
        int start = 0;
        float y = Bounds.Top;
        foreach (string line in _lines)
        {
            int end = start + line.Length;
            // A line takes part when the selection reaches past its start and begins no later than
            // its trailing newline slot.
            if (b > start && a < end + 1)
            {
                // from and to are clamped to the line, so a line fully inside the selection is
                // painted from edge to edge.
                int from = System.Math.Clamp(a - start, 0, line.Length);
                int to = System.Math.Clamp(b - start, 0, line.Length);
                float left = LineLeft(line, font);
                float startX = left + font.MeasureText(line[..from]);
                float extra = b > start + line.Length && line.Length > 0 ? font.MeasureText(" ") : 0f;  // trailing space conveys a newline selected past line end
                float endX = left + font.MeasureText(line[..to]) + extra;
                // Nothing is drawn when the clamped range is empty on this line.
                if (endX > startX) canvas.DrawRect(SKRect.Create(startX, y, endX - startX, lineHeight), paint);
            }
            start = end + 1; // +1 for the '\n'
            y += lineHeight;
        }
    }

    private void Wrap()
    {
        // The width and scale are recorded before the early return, so empty text or zero width is
        // not rewrapped on every Layout.
        _wrappedWidth = Bounds.Width;
        _wrappedScale = Theme.Current.Typography.FontScale;
        _lines.Clear();
        // Leaves zero lines; Layout still reserves one line of height.
        if (string.IsNullOrEmpty(_text) || Bounds.Width <= 0) return;
        var font = Bold ? Theme.Current.Typography.BoldFont(_fontSize) : Theme.Current.Typography.Font(_fontSize);
        try
        {
            // Greedy wrapping per '\n' paragraph. Splitting on single spaces and dropping empty
            // entries collapses runs of spaces and removes leading and trailing spaces.
            foreach (string paragraph in _text.Split('\n'))
            {
                string[] words = paragraph.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                // A blank paragraph keeps its blank line, so consecutive newlines survive.
                if (words.Length == 0) { _lines.Add(""); continue; }
                string line = words[0];
                for (int i = 1; i < words.Length; i++)
                {
                    string candidate = line + " " + words[i];
                    // Words join the current line while the measured result fits. A single word
                    // wider than the block is never broken and takes a line of its own.
                    if (GlyphFallback.Measure(candidate, font) <= Bounds.Width) line = candidate;
                    else { _lines.Add(line); line = words[i]; }
                }
                _lines.Add(line);
            }
        }
        finally { font?.Dispose(); }
    }
}

/// <summary>
/// A single-line text entry field. Mutates Text directly and raises TextChanged.
/// </summary>
public class TextBox : UiElement
{
    /// <summary>
    /// Overridable hooks for padding, the string that is measured and drawn, and whether the fill
    /// and border paint. DisplayText has to be at least as long as Text, because caret and
    /// selection offsets taken from Text slice it.
    /// </summary>
    protected virtual float PaddingLeft => 10f;
    protected virtual float PaddingRight => 10f;
    protected virtual string DisplayText => _text;
    protected virtual bool DrawChrome => true;
    /// <summary>
    /// In seconds; the caret shows during the first half of each period.
    /// </summary>
    private const float BlinkPeriod = 1f;

    private string _text = "";
    /// <summary>Hint text shown muted while the box is empty and unfocused.</summary>
    [Description("Hint text shown muted while the box is empty and unfocused.")]
    public string Placeholder { get; set; } = "";
    /// <summary>Text size in logical pixels.</summary>
    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    /// <summary>
    /// The base hook ignores the font and width and returns Placeholder unchanged.
    /// </summary>
    protected virtual string PlaceholderToDraw(SKFont font, float width) => Placeholder;
    /// <summary>Corner radius; null follows the theme (CornerRadius.Medium).</summary>
    [Description("Corner radius; null follows the theme (CornerRadius.Medium).")]
    public float? CornerRadius { get; set; }
    /// <summary>Fill color of the box; null follows the theme (AppBackground).</summary>
    [Description("Fill color of the box; null follows the theme (AppBackground).")]
    public SKColor? Background { get; set; }
    /// <summary>Color of the entered text; null follows the theme (Text).</summary>
    [Description("Color of the entered text; null follows the theme (Text).")]
    public SKColor? TextColor { get; set; }
    /// <summary>Caret position as a UTF-16 index into Text.</summary>
    [Description("Caret position as a UTF-16 index into Text.")]
    public int CaretIndex => _caret;
    /// <summary>
    /// The selection runs between _caret and _anchor, and equal values mean no selection. _scrollX
    /// is how many pixels the text is shifted left inside the inner area.
    /// </summary>
    private int _caret, _anchor;
    private float _scrollX;
    private float _blinkTime;

    /// <summary>
    /// Focusable so it receives key and text input.
    /// </summary>
    public TextBox() { IsFocusable = true; Cursor = CursorType.IBeam; }

    /// <summary>The current text content.</summary>
    [Description("The current text content.")]
    public string Text
    {
        get => _text;
        set
        {
            // null is stored as "".
            string text = value ?? "";
            if (_text == text) return;
            _text = text;
            // The caret is clamped to the new length and the selection collapsed. TextChanged also
            // fires for programmatic assignment.
            _caret = System.Math.Min(_caret, text.Length);
            _anchor = _caret;
            TextChanged?.Invoke(text);
        }
    }

    /// <summary>Optional callback returning (start, length) runs of the shown text to draw with a highlight background.</summary>
    [Description("Raised whenever the text changes, with the new text.")]
    public System.Func<string, IReadOnlyList<(int start, int length)>> HighlightSpans { get; set; }

    /// <summary>Background for HighlightSpans runs (e.g. snippet matches in search results); null = theme Accent at low alpha.</summary>
    public SKColor? HighlightColor { get; set; }

    /// <summary>Raised whenever the text changes, with the new text.</summary>
    public event System.Action<string> TextChanged;
    /// <summary>Raised when Enter is pressed, with the current text.</summary>
    [Description("Raised when Enter is pressed, with the current text.")]
    public event System.Action<string> Submitted;

    /// <summary>Optional pre-pass on every key down. Return true to consume the key. Lets callers intercept control keys (Enter, Escape, Cmd+Return, Cmd+shift+Return) without subclassing.</summary>
    public System.Func<KeyEvent, bool> KeyFilter { get; set; }

    private bool HasSelection => _caret != _anchor;
    private int SelectionStart => System.Math.Min(_caret, _anchor);
    private int SelectionEnd => System.Math.Max(_caret, _anchor);

    /// <summary>Per-frame timing: accumulates the caret blink timer.</summary>
    public override void Update(float deltaSeconds)
    {
        // Grows without reset between edits; drawing only uses it modulo BlinkPeriod.
        _blinkTime += deltaSeconds;
        base.Update(deltaSeconds);
    }

    /// <summary>
    /// Restarting the timer makes the caret visible the moment focus arrives.
    /// </summary>
    protected internal override void OnFocusGained() => _blinkTime = 0;
    /// <summary>
    /// Leaving the box collapses the selection onto the caret.
    /// </summary>
    protected internal override void OnFocusLost() => _anchor = _caret;

    protected internal override void OnPointerDown(PointerEvent e)
    {
        // A press places the caret and collapses the selection; the base handler is not called.
        _caret = CaretFromX(e.Position.X);
        _anchor = _caret;
        _blinkTime = 0;
    }

    protected internal override void OnPointerMove(PointerEvent e)
    {
        // Dragging moves only the caret, so the anchor stays at the press point.
        if (!IsPressed) return;
        _caret = CaretFromX(e.Position.X);
        _blinkTime = 0;
    }

    protected internal override void OnTextInput(char c)
    {
        // Characters below space and DEL are ignored here.
        if (c < ' ' || c == 127) return; // control characters arrive as key presses instead
        Insert(c.ToString());
    }

    protected internal override bool OnKeyDown(KeyEvent e)
    {
        // A filter returning true consumes the key before any built-in handling.
        if (KeyFilter?.Invoke(e) == true) return true;
        switch (e.Key)
        {
            case Key.Left: MoveCaret(-1, e); return true;
            case Key.Right: MoveCaret(1, e); return true;
            // Single-line field: Up behaves as Home and Down as End, with Shift extending.
            case Key.Up:
            case Key.Home: SetCaret(0, e.Shift); return true;
            case Key.Down:
            case Key.End: SetCaret(_text.Length, e.Shift); return true;
            case Key.Backspace: Backspace(); return true;
            case Key.Delete: DeleteForward(); return true;
            // Enter never inserts text; it only raises Submitted.
            case Key.Enter: Submitted?.Invoke(_text); return true;
            case Key.A when e.IsShortcut:
                _anchor = 0; _caret = _text.Length;
                return true;
            case Key.C when e.IsShortcut:
                CopySelection();
                return true;
            // Cut copies first and then deletes, and the delete raises TextChanged.
            case Key.X when e.IsShortcut:
                CopySelection();
                DeleteSelection();
                return true;
            case Key.V when e.IsShortcut:
                // Pasted text is stripped of control characters, including newlines and tabs, so
                // the field stays single-line. Insert replaces any selection.
                string clip = Scene?.Clipboard?.GetText();
                if (clip != null) Insert(Sanitize(clip));
                return true;
            // Unhandled keys return false so they can be handled elsewhere.
            default: return false;
        }
    }

    private void MoveCaret(int direction, KeyEvent e)
    {
        // With the shortcut modifier, Left and Right jump to the start or end.
        if (e.IsShortcut) { SetCaret(direction < 0 ? 0 : _text.Length, e.Shift); return; }
        int target;
        // Without Shift, an existing selection collapses to its near edge instead of moving one
        // step.
        if (HasSelection && !e.Shift) target = direction < 0 ? SelectionStart : SelectionEnd;
        else
        {
            target = _caret + direction;
            // step over surrogate pairs so emoji move as one
            if (target > 0 && target < _text.Length && char.IsLowSurrogate(_text[target])) target += direction;
        }
        SetCaret(target, e.Shift);
    }

    protected void SetCaret(int index, bool extendSelection)
    {
        // Out-of-range targets clamp to the text; without extension the anchor follows the caret.
        _caret = System.Math.Clamp(index, 0, _text.Length);
        if (!extendSelection) _anchor = _caret;
        _blinkTime = 0;
    }

    private void Backspace()
    {
        if (HasSelection) { DeleteSelection(); return; }
        if (_caret == 0) return;
        // Removes two chars when the preceding one is a low surrogate, so a whole emoji goes:
        // caret 3 in "a😀b" leaves "ab" with the caret at 1.
        int len = _caret >= 2 && char.IsLowSurrogate(_text[_caret - 1]) ? 2 : 1;
        SetText(_text.Remove(_caret - len, len), _caret - len);
    }

    private void DeleteForward()
    {
        if (HasSelection) { DeleteSelection(); return; }
        if (_caret >= _text.Length) return;
        // A high surrogate at the caret, with a following char, deletes the pair.
        int len = _caret + 1 < _text.Length && char.IsHighSurrogate(_text[_caret]) ? 2 : 1;
        SetText(_text.Remove(_caret, len), _caret);
    }

    private void DeleteSelection()
    {
        if (!HasSelection) return;
        // The caret ends at the old selection start.
        SetText(_text.Remove(SelectionStart, SelectionEnd - SelectionStart), SelectionStart);
    }

    private void Insert(string s)
    {
        // An empty insert changes nothing and raises no TextChanged.
        if (s.Length == 0) return;
        int start = SelectionStart;
        string text = HasSelection ? _text.Remove(start, SelectionEnd - start) : _text;
        // Replaces the selection and puts the caret just after the inserted text.
        SetText(text.Insert(start, s), start + s.Length);
    }

    /// <summary>
    /// The common end point of every edit: it collapses the selection, restarts the blink and
    /// always raises TextChanged, without comparing against the old text.
    /// </summary>
    private void SetText(string text, int caret)
    {
        _text = text;
        _caret = System.Math.Clamp(caret, 0, text.Length);
        _anchor = _caret;
        _blinkTime = 0;
        TextChanged?.Invoke(text);
    }

    private void CopySelection()
    {
        // With no selection, the clipboard is left unchanged.
        if (HasSelection) Scene?.Clipboard?.SetText(_text[SelectionStart..SelectionEnd]);
    }

    private static string Sanitize(string s) => new string(s.Where(c => c >= ' ' && c != 127).ToArray());

    private int CaretFromX(float x)
    {
        using var font = Theme.Current.Typography.Font(FontSize);
        string text = DisplayText;
        // local is x measured from the inner left edge and shifted by the current scroll.
        float local = x - (Bounds.Left + PaddingLeft) + _scrollX;
        int best = 0;
        // Index 0 competes with its distance from the left edge.
        float bestDistance = System.Math.Abs(local);
        for (int i = 1; i <= text.Length; i++)
        {
            // Positions between the halves of a surrogate pair are never chosen.
            if (i < text.Length && char.IsLowSurrogate(text[i])) continue;
            float width = font.MeasureText(text.AsSpan(0, i));
            float d = System.Math.Abs(local - width);
            // A strict comparison keeps the earlier index when two boundaries are equally near.
            if (d < bestDistance) { best = i; bestDistance = d; }
        }
        return best;
    }

    /// <summary>Take the standard control height, leaving width to the container. Off by default: a zero-size Bounds is the hide idiom.</summary>
    [Description("Take the standard control height, leaving width to the container. Off by default: a zero-size Bounds is the hide idiom.")]
    public bool AutoSize { get; set; }

    public override void Layout()
    {
        // Fixes the height at 28 while keeping position and width; skipped while IsParked.
        if (AutoSize && !IsParked) SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 28));
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        float radius = CornerRadius ?? theme.CornerRadius.Medium;
        // Subclasses can turn off the fill and border and draw only text.
        if (DrawChrome)
        {
            using var fill = new SKPaint { Color = enabled ? Background ?? theme.Color.AppBackground : theme.Color.ControlDisabled, IsAntialias = true };
            canvas.DrawRoundRect(Bounds, radius, radius, fill);
            using var stroke = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = IsFocused ? 2f : 1.5f,
                Color = !enabled ? theme.Color.BorderDisabled : IsFocused ? theme.Color.Accent : IsHovered ? theme.Color.AccentHover : theme.Color.Border,
                IsAntialias = true
            };
            canvas.DrawRoundRect(Bounds, radius, radius, stroke);
        }

        using var font = theme.Typography.Font(FontSize);
        // Horizontally padded, full height; used as the clip for the text.
        SKRect inner = new(Bounds.Left + PaddingLeft, Bounds.Top, Bounds.Right - PaddingRight, Bounds.Bottom);
        string shown = DisplayText;
        // Skia's ascent is negative, so this centres the glyphs vertically on Bounds.
        float textY = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;

        // Empty text shows the placeholder when unfocused, or only a blinking caret when focused.
        // Returning early leaves the scroll untouched.
        if (_text.Length == 0)
        {
            if (!IsFocused && Placeholder.Length > 0)
            {
                using var paint = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
                canvas.Save();
                canvas.ClipRect(inner);
                string ph = PlaceholderToDraw(font, inner.Width);
                if (ph != null && ph.Length > 0) canvas.DrawText(ph, inner.Left, textY, SKTextAlign.Left, font, paint);
                canvas.Restore();
            }
            else if (IsFocused && _blinkTime % BlinkPeriod < BlinkPeriod / 2) DrawCaret(canvas, inner.Left);
            return;
        }

        // The scroll is updated before drawing so the caret falls inside the clip.
        EnsureCaretVisible(font, inner.Width);
        canvas.Save();
        canvas.ClipRect(inner);
        // Shifting left by the scroll while clipping to the inner area hides the text that
        // overflows.
        canvas.Translate(-_scrollX, 0);
        // The selection is painted only while focused.
        if (IsFocused && HasSelection)
        {
            float a = inner.Left + font.MeasureText(shown.AsSpan(0, SelectionStart));
            float b = inner.Left + font.MeasureText(shown.AsSpan(0, SelectionEnd));
            using var selection = new SKPaint { Color = theme.Color.Selection };
            canvas.DrawRect(new SKRect(a, Bounds.Top + 5, b, Bounds.Bottom - 5), selection);
        }

        // background highlights (e.g. search snippet matches) before the glyphs so the run stays legible
        var spans = HighlightSpans;
        if (spans != null)
        {
            using var hl = new SKPaint { Color = HighlightColor ?? theme.Color.Accent.WithAlpha(56), IsAntialias = true };
            foreach (var (start, length) in spans(shown))
            {
                // Invalid runs are skipped and long runs are cut at the text end: start 3, length
                // 10 on 8 chars covers 3–8.
                if (length <= 0 || start < 0 || start >= shown.Length) continue;
                int end = System.Math.Min(start + length, shown.Length);
                float x1 = inner.Left + font.MeasureText(shown.AsSpan(0, start));
                float x2 = inner.Left + font.MeasureText(shown.AsSpan(0, end));
                // Each run is padded 2px at both sides, inset 4px vertically and rounded with
                // radius 4.
                canvas.DrawRoundRect(new SKRect(x1 - 2, Bounds.Top + 4, x2 + 2, Bounds.Bottom - 4), 4, 4, hl);
            }
        }

        using var paintText = new SKPaint { Color = enabled ? TextColor ?? theme.Color.Text : theme.Color.TextDisabled, IsAntialias = true };
        canvas.DrawText(shown, inner.Left, textY, SKTextAlign.Left, font, paintText);
        // The caret is hidden while a selection is shown.
        if (IsFocused && !HasSelection && _blinkTime % BlinkPeriod < BlinkPeriod / 2)
            DrawCaret(canvas, inner.Left + font.MeasureText(shown.AsSpan(0, _caret)));
        canvas.Restore();
    }

    private void DrawCaret(SKCanvas canvas, float x)
    {
        using var caret = new SKPaint { Color = Theme.Current.Color.Text, StrokeWidth = 1.5f, IsAntialias = true };
        canvas.DrawLine(x, Bounds.Top + 6, x, Bounds.Bottom - 6, caret);
    }

    private void EnsureCaretVisible(SKFont font, float innerWidth)
    {
        float caretX = font.MeasureText(DisplayText.AsSpan(0, _caret));
        // Scrolls by the least amount that brings the caret back inside the inner width.
        if (caretX - _scrollX < 0) _scrollX = caretX;
        else if (caretX - _scrollX > innerWidth) _scrollX = caretX - innerWidth;
        float totalWidth = font.MeasureText(DisplayText);
        // Limits the scroll to [0, total − inner + 2], so the caret keeps room at the end: text
        // 300 wide in 200 allows up to 102. Text that fits resets to 0.
        _scrollX = System.Math.Clamp(_scrollX, 0, System.Math.Max(0, totalWidth - innerWidth + 2));
    }
}
