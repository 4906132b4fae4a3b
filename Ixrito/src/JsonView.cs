using System.Runtime.InteropServices;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Monospaced JSON viewer/editor body with a real line-number gutter.
/// Tokenizes <see cref="Text"/> into keys, strings, numbers, keywords and
/// punctuation at assignment time; <see cref="OnDraw"/> paints from the cached
/// tokens. Colors switch between two hand-tuned palettes by the current theme's
/// surface darkness and can be overridden per token kind.
/// </summary>
public class JsonView : Panel
{
    private readonly ScrollView _scroller;
    private readonly TextHost _host;
    private string _text = "";
    private readonly HashSet<int> _collapsed = new();
    private IReadOnlyList<FoldRegion> _regions = Array.Empty<FoldRegion>();

    public JsonView()
    {
        CornerRadius = 8;
        _host = new TextHost(this);
        _scroller = new ScrollView
        {
            Content = _host,
            CornerRadius = 8,
            ContentInsetRight = 14,
        };
        Children.Add(_scroller);
    }

    /// <summary>The JSON text to display; tokenized for coloring on assignment.</summary>
    [System.ComponentModel.Description("The JSON text to display; tokenized for coloring on assignment.")]
    public string Text
    {
        get => _text;
        set
        {
            // Reassigning identical text returns early, so collapse state is kept as is.
            if (_text == value) { return; }
            _text = value;
            _host.SetText(value);
            // Fold regions follow the text, not the author, so recompute them and drop
            // collapse state that no longer points at a region start line.
            _regions = JsonFolding.Regions(_text);
            // This must follow the region recompute. Collapsed lines are kept only where a region
            // still starts on them.
            _collapsed.RemoveWhere(line => JsonFolding.RegionStartingAt(_regions, line) is null);
        }
    }

    /// <summary>Text size in logical pixels.</summary>
    [System.ComponentModel.Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 12.5f;
    /// <summary>Shows the muted line-number gutter.</summary>
    [System.ComponentModel.Description("Shows the muted line-number gutter.")]
    public bool ShowLineNumbers { get; set; } = true;

    /// <summary>Show fold triangles in the gutter and let regions collapse.</summary>
    [System.ComponentModel.Description("Show fold triangles in the gutter and let regions collapse (AB#2886).")]
    public bool ShowFolding { get; set; }

    /// <summary>Fold regions derived from <see cref="Text"/>, start-line ordered.</summary>
    public IReadOnlyList<FoldRegion> FoldRegions => _regions;
    /// <summary>Region start lines that are currently collapsed.</summary>
    public IReadOnlySet<int> CollapsedLines => _collapsed;

    /// <summary>Lines whose content is hidden by a collapsed ancestor region (the region's own start line stays visible).</summary>
    public IReadOnlySet<int> HiddenLines
    {
        get
        {
            // With folding off, no line is hidden, whatever is collapsed.
            if (!ShowFolding) { return new HashSet<int>(); }
            var visible = JsonFolding.VisibleLines(LineCount, _regions, _collapsed).ToHashSet();
            return Enumerable.Range(0, LineCount).Where(l => !visible.Contains(l)).ToHashSet();
        }
    }

    /// <summary>Toggle the region starting on <paramref name="line"/> (no-op unless folding is on and a region starts there).</summary>
    public void ToggleFold(int line)
    {
        if (!ShowFolding || JsonFolding.RegionStartingAt(_regions, line) is null) { return; }
        // Remove returns false when the line was not collapsed, so this line toggles the state.
        if (!_collapsed.Remove(line)) { _collapsed.Add(line); }
    }
    /// <summary>The rendered line count, i.e. what an external line-number gutter should mirror.</summary>
    public int LineCount => _host.LineCount;
    /// <summary>The text host's laid-out height for test geometry; like <see cref="ScrollView.ContentHeightForTest"/>, it excludes the insets <see cref="PaintSelf"/> draws, so measure bounds-relative distances.</summary>
    public float ContentHeightForTest => _host.Bounds.Height;

    /// <summary>True renders without the card chrome (background, radius) — for embedding flush inside a drawer or panel that provides its own surface.</summary>
    [System.ComponentModel.Description("True renders without the card chrome (background, radius) — for embedding flush inside a drawer or panel that provides its own surface.")]
    public bool Chromeless { get; set; }

    protected override SKColor ResolveBackground(ThemeData theme)
        => Chromeless ? SKColors.Transparent : Background ?? theme.Color.Surface;

    /// <inheritdoc />
    public override void Layout()
    {
        // The scroller fills the view's bounds before the base layout runs.
        _scroller.Arrange(Bounds);
        base.Layout();
    }

    private enum TokenKind { Punctuation, Key, String, Number, Keyword }

    private readonly record struct Token(int Start, int Length, TokenKind Kind);

    /// <summary>
    /// Single O(n) pass producing the per-line start offsets and the token list.
    /// A string immediately followed (modulo spaces/tabs) by ':' is a key.
    /// </summary>
    private static (List<int> LineStarts, List<Token> Tokens) Tokenize(string text)
    {
        // Line 0 always starts at offset 0, and each '\n' adds one start. LineCount is newlines +
        // 1, so empty text still has one line.
        var lineStarts = new List<int> { 0 };
        var tokens = new List<Token>();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (c == '\n') { lineStarts.Add(i + 1); i++; continue; }
            if (c == '"')
            {
                var start = i;
                i++;
                // A backslash skips itself and the next character, so an escaped quote does not
                // end the string. A trailing backslash can push i past the end of the text, which
                // the next line clamps.
                while (i < text.Length && text[i] != '"') { i += text[i] == '\\' ? 2 : 1; }
                // Step over the closing quote. An unterminated string runs to the end of the text
                // instead of indexing past it.
                i = Math.Min(i + 1, text.Length);
                // Line breaks inside the token still start new lines.
                for (var k = start + 1; k < i; k++) { if (text[k] == '\n') { lineStarts.Add(k + 1); } }
                var j = i;
                // Only spaces and tabs may sit between a string and its colon. A line break in
                // between leaves the token classed as a String, not a Key.
                while (j < text.Length && (text[j] == ' ' || text[j] == '\t')) { j++; }
                var kind = j < text.Length && text[j] == ':' ? TokenKind.Key : TokenKind.String;
                tokens.Add(new Token(start, i - start, kind));
            }
            else if (char.IsAsciiDigit(c) || (c == '-' && i + 1 < text.Length && char.IsAsciiDigit(text[i + 1])))
            {
                var start = i;
                // The scan takes any run of digits, signs, dots and e/E, so "-1.5e+3" becomes one
                // Number token.
                while (i < text.Length && (char.IsAsciiDigit(text[i]) || text[i] is '-' or '+' or '.' or 'e' or 'E')) { i++; }
                tokens.Add(new Token(start, i - start, TokenKind.Number));
            }
            else if (char.IsAsciiLetter(c))
            {
                var start = i;
                while (i < text.Length && char.IsAsciiLetter(text[i])) { i++; }
                tokens.Add(new Token(start, i - start, TokenKind.Keyword));
            }
            else
            {
                // Whitespace, including '\r', produces no token. Positions still advance, so later
                // columns stay correct.
                if (!char.IsWhiteSpace(c)) { tokens.Add(new Token(i, 1, TokenKind.Punctuation)); }
                i++;
            }
        }
        return (lineStarts, tokens);
    }

    /// <summary>Colour for property names; null uses the built-in palette for the current mode.</summary>
    [System.ComponentModel.Description("Colour for property names; null uses the built-in palette for the current mode.")]
    public SKColor? KeyColor { get; set; }
    /// <summary>Colour for string values; null uses the built-in palette for the current mode.</summary>
    [System.ComponentModel.Description("Colour for string values; null uses the built-in palette for the current mode.")]
    public SKColor? StringColor { get; set; }
    /// <summary>Colour for numbers; null uses the built-in palette for the current mode.</summary>
    [System.ComponentModel.Description("Colour for numbers; null uses the built-in palette for the current mode.")]
    public SKColor? NumberColor { get; set; }
    /// <summary>Colour for true/false/null; null uses the built-in palette for the current mode.</summary>
    [System.ComponentModel.Description("Colour for true/false/null; null uses the built-in palette for the current mode.")]
    public SKColor? KeywordColor { get; set; }

    private SKColor Resolve(TokenKind kind, bool dark) => kind switch
    {
        TokenKind.Key => KeyColor ?? TokenColor(kind, dark),
        TokenKind.String => StringColor ?? TokenColor(kind, dark),
        TokenKind.Number => NumberColor ?? TokenColor(kind, dark),
        TokenKind.Keyword => KeywordColor ?? TokenColor(kind, dark),
        _ => TokenColor(kind, dark),
    };

    // Hand-tuned for contrast against the neutral surfaces, not algorithmic;
    // punctuation returns default so the caller falls back to TextMuted.
    private static SKColor TokenColor(TokenKind kind, bool dark) => kind switch
    {
        TokenKind.Key => dark ? new SKColor(0xC5, 0x8A, 0xF9) : new SKColor(0x8A, 0x2B, 0xA6),
        TokenKind.String => dark ? new SKColor(0x92, 0xC3, 0x53) : new SKColor(0x1E, 0x7A, 0x34),
        TokenKind.Number => dark ? new SKColor(0xE5, 0xC0, 0x7B) : new SKColor(0xB4, 0x5D, 0x0E),
        TokenKind.Keyword => dark ? new SKColor(0x79, 0xB8, 0xFF) : new SKColor(0x0B, 0x5C, 0xC4),
        _ => default,
    };

    // Interior UiElement child hosting the flat text and gutter paint. Tokens are
    // built once per Text assignment; OnDraw walks the cached lines and tokens.
    private sealed class TextHost : UiElement
    {
        private readonly JsonView _owner;
        private string _text = "";
        private List<int> _lineStarts = new() { 0 };
        private List<Token> _tokens = [];

        public TextHost(JsonView owner) => _owner = owner;

        public void SetText(string text)
        {
            _text = text;
            (_lineStarts, _tokens) = Tokenize(text);
        }

        /// <summary>The rendered line count; mirrors the gutter numbering in <see cref="OnDraw"/>.</summary>
        public int LineCount => _lineStarts.Count;

        private const float TriangleLane = 12f;

        protected internal override void OnPointerDown(PointerEvent e)
        {
            base.OnPointerDown(e);
            if (!_owner.ShowFolding) { return; }
            using var font = Theme.Current.Typography.TextFont(Mono, _owner.FontSize);
            // A tap inside the triangle lane toggles the region drawn on its row.
            if (e.Position.X > Bounds.Left + TriangleLane) { return; }
            var lineHeight = _owner.FontSize * 1.5f;
            // This uses the same 8 px inset and 1.5 × FontSize row height as drawing. At 12.5 px,
            // a tap 46 px below Top gives (46 - 8) / 18.75 = 2.03, which is row 2. The int cast
            // truncates toward zero, so taps up to one row above the first row also give row 0.
            var row = (int)((e.Position.Y - Bounds.Top - 8f) / lineHeight);
            var rows = JsonFolding.VisibleLines(_lineStarts.Count, _owner.FoldRegions, _owner.CollapsedLines);
            // The row indexes the visible lines, so the toggle targets the original line shown on
            // that row, not the row number.
            if (row >= 0 && row < rows.Count) { _owner.ToggleFold(rows[row]); }
        }

        // Original line -> visible row (-1 for hidden lines).
        private int[] RowMap()
        {
            var rows = new int[_lineStarts.Count];
            Array.Fill(rows, -1);
            var visible = JsonFolding.VisibleLines(_lineStarts.Count, _owner.FoldRegions, _owner.CollapsedLines);
            for (var i = 0; i < visible.Count; i++) { rows[visible[i]] = i; }
            return rows;
        }

        private int VisibleRowCount()
            => _owner.ShowFolding ? JsonFolding.VisibleLines(_lineStarts.Count, _owner.FoldRegions, _owner.CollapsedLines).Count : _lineStarts.Count;

        public override void Layout()
        {
            var lineHeight = _owner.FontSize * 1.5f;
            // The height is the visible rows plus 8 px top and bottom insets. For example, 10 rows
            // at 12.5 px give 187.5 + 16 = 203.5.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, VisibleRowCount() * lineHeight + 16f));
            base.Layout();
        }

        // One shared monospace typeface; the first available family wins.
        private static readonly SKTypeface Mono = SKTypeface.FromFamilyName("Menlo")
            ?? SKTypeface.FromFamilyName("Consolas")
            ?? SKTypeface.FromFamilyName("Courier New")
            ?? SKTypeface.Default;

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            // The surface counts as dark when its channel sum is below 384, an average under 128.
            // For example, (30,30,30) sums to 90 and is dark.
            var dark = theme.Color.Surface.Red + theme.Color.Surface.Green + theme.Color.Surface.Blue < 384;
            using var font = Theme.Current.Typography.TextFont(Mono, _owner.FontSize);
            using var paint = new SKPaint { IsAntialias = true };
            var lineHeight = _owner.FontSize * 1.5f;

            // The gutter is sized to the widest number, the last line's. With 120 lines it
            // measures "120" plus 14 px.
            var gutter = _owner.ShowLineNumbers ? 14f + font.MeasureText(_lineStarts.Count.ToString()) : 0f;
            var textLeft = Bounds.Left + gutter + 10f;
            var charWidth = font.MeasureText("0");

            // A null map means folding is off. Every line then maps to its own row.
            int[]? rows = _owner.ShowFolding ? RowMap() : null;
            int RowOf(int line) => rows is null ? line : rows[line];

            for (var line = 0; line < _lineStarts.Count; line++)
            {
                var row = RowOf(line);
                // Lines hidden inside a collapsed region get -1 and are skipped. The same check
                // applies to tokens below.
                if (row < 0) { continue; }
                // The baseline is the 8 px top inset, plus whole rows, plus one FontSize. With
                // FontSize 12.5, row 2 sits at Top + 8 + 37.5 + 12.5 = Top + 58.
                var y = Bounds.Top + 8f + row * lineHeight + _owner.FontSize;
                if (_owner.ShowLineNumbers)
                {
                    paint.Color = theme.Color.TextMuted.WithAlpha(120);
                    // The numbers are right-aligned against Left + gutter. The +8 and -8 cancel.
                    canvas.DrawText((line + 1).ToString(), Bounds.Left + 8f + gutter - 8f, y, SKTextAlign.Right, font, paint);
                }
                if (_owner.ShowFolding && JsonFolding.RegionStartingAt(_owner.FoldRegions, line) is { } region)
                {
                    var collapsed = _owner.CollapsedLines.Contains(line);
                    paint.Color = theme.Color.TextMuted.WithAlpha(collapsed ? (byte)220 : (byte)140);
                    var triX = Bounds.Left + 5f;
                    var triY = Bounds.Top + 8f + row * lineHeight + _owner.FontSize * 0.55f;
                    using var path = new SKPath();
                    if (collapsed)
                    {
                        path.MoveTo(triX - 2.5f, triY - 4f);
                        path.LineTo(triX + 3.5f, triY);
                        path.LineTo(triX - 2.5f, triY + 4f);
                    }
                    else
                    {
                        path.MoveTo(triX - 4f, triY - 2.5f);
                        path.LineTo(triX + 4f, triY - 2.5f);
                        path.LineTo(triX, triY + 3.5f);
                    }
                    path.Close();
                    canvas.DrawPath(path, paint);

                    if (collapsed)
                    {
                        // Append the summary to the region's first line: <first line>⋯ N lines ⋯ <close>.
                        var firstLineEnd = line + 1 < _lineStarts.Count ? _lineStarts[line + 1] - 1 : _text.Length;
                        // TrimEnd drops trailing spaces and any '\r', so the summary sits right
                        // after the visible text.
                        var first = _text[_lineStarts[line]..firstLineEnd].TrimEnd();
                        // Tokens are placed at column × the width of "0". Measuring the whole
                        // string lands on the same x only because the font is monospaced.
                        var x = textLeft + font.MeasureText(first);
                        paint.Color = theme.Color.TextMuted;
                        // Example output: " ⋯ 1 line ⋯ }" or " ⋯ 3 lines ⋯ ]".
                        canvas.DrawText($" ⋯ {region.HiddenLines} line{(region.HiddenLines == 1 ? "" : "s")} ⋯ {region.Close}", x, y, SKTextAlign.Left, font, paint);
                    }
                }
            }

            foreach (var token in _tokens)
            {
                var line = LineOf(token.Start);
                var row = RowOf(line);
                if (row < 0) { continue; }
                var y = Bounds.Top + 8f + row * lineHeight + _owner.FontSize;
                // The column counts characters, so a tab advances only one character width.
                var column = token.Start - _lineStarts[line];
                var color = _owner.Resolve(token.Kind, dark);
                // Punctuation resolves to the default colour, which falls back to TextMuted.
                paint.Color = color == default ? theme.Color.TextMuted : color;
                canvas.DrawText(_text.Substring(token.Start, token.Length), textLeft + column * charWidth, y, SKTextAlign.Left, font, paint);
            }
        }

        // Last line start <= index.
        private int LineOf(int index)
        {
            var lo = 0;
            var hi = _lineStarts.Count - 1;
            while (lo < hi)
            {
                // Rounding the midpoint up keeps lo moving when hi = lo + 1. With lo = mid and a
                // lower midpoint, the loop would never end.
                var mid = (lo + hi + 1) / 2;
                if (_lineStarts[mid] <= index) { lo = mid; } else { hi = mid - 1; }
            }
            return lo;
        }
    }
}
