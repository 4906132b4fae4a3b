using SkiaSharp;

namespace Ixrito;

/// <summary>A multi-line, free-text editing surface — the multi-line sibling of TextBox: its own caret, drag selection ("\n"-separated text),
/// optional word wrap with vertical scrolling, the same editing substrate (undo/redo, copy/cut/paste & the select-all shortcut,
/// filters, focus chrome). Enter inserts a newline. Height is set by the control's own row span, or by <see cref="AutoSize"/>.</summary>
/// <threadsafety>Single-threaded: every call on the UI thread.</threadsafety>
public class TextArea : UiElement
{
    /// <summary>The height <see cref="AutoSize"/> grows to: three rows of text.</summary>
    public const int AutoSizeRows = 3;

    public TextArea() { IsFocusable = true; Cursor = CursorType.IBeam; }

    /// <summary>When <c>true</c>, this element is sized to its content: <see cref="Layout"/> makes <see cref="UiElement.Bounds"/> the
    /// three-row default (plus padding) and then resolves the remaining bounds normally,
    /// leaving the <em>width</em> to whatever the container hands over (so it fills a full-width column). Off by default: an unparked,
    /// zero-size <see cref="UiElement.Bounds"/> is the element's hide idiom, and a caller that parks the box still gets that.
    /// Opt in for an always-visible text box that should own three rows rather than sit as a dead row.</summary>
    [System.ComponentModel.Description("Size to three rows of text plus padding, leaving width to the container. Off by default: a zero-size Bounds is the hide idiom.")]
    public bool AutoSize { get; set; }

    public override void Layout()
    {
        if (AutoSize && !IsParked)
        {
            using var font = EditorFont();
            // Height is the top and bottom padding plus three line spacings. For example, a
            // spacing of 20 gives 2 * 10 + 3 * 20 = 80.
            float height = 2 * Pad + AutoSizeRows * font.Spacing;
            // The left, top and width stay as they are, so only the height is set here and the
            // container still decides the width.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, height));
        }
        base.Layout();
    }

    private string _text = "";
    /// <summary>
    /// Holds the offset just after each '\n', with 0 always first. The count is always the line
    /// count, so an empty text still has one line.
    /// </summary>
    private readonly List<int> _lineStarts = new() { 0 };
    private const float Pad = 10f;
    private int _caret;
    private int _anchor;
    private float _scrollY;
    private float _blinkTime;
    private const float BlinkPeriod = 1f;
    private static readonly SKTypeface MonoTypeface =
        SKTypeface.FromFamilyName("Menlo") ?? SKTypeface.FromFamilyName("Consolas")
        ?? SKTypeface.FromFamilyName("Courier New") ?? SKTypeface.Default;
    /// <summary>
    /// One visual row is a piece of a document line, from Start (inclusive) to End (exclusive).
    /// IsContinuation marks the second and later pieces of a wrapped line, which get no line
    /// number.
    /// </summary>
    private readonly record struct Row(int Line, int Start, int End, bool IsContinuation);
    private Func<string, IReadOnlyList<TextSpan>>? _highlighter;
    private IReadOnlyList<TextSpan> _spans = [];
    private bool _spansDirty;
    private readonly List<Row> _rows = [];
    /// <summary>
    /// The sentinel value makes the cached rows start out stale, and -1 for the width does the
    /// same, so the first EnsureRows call always builds the rows.
    /// </summary>
    private string _rowsText = "\0";
    private float _rowsWidth = -1f;
    private bool _rowsWrap;

    /// <summary>The current text content (\n line separators).</summary>
    [System.ComponentModel.Description("The current text content (\\n line separators).")]
    public string Text
    {
        get => _text;
        set
        {
            string next = value ?? "";
            // Setting the same text is a no-op, so the undo history survives and TextChanged does
            // not fire.
            if (_text == next) return;
            _text = next;
            // The caret is clamped into the new text, and any selection collapses onto it.
            _caret = Math.Min(_caret, next.Length);
            _anchor = _caret;
            // Replacing the text wholesale starts a fresh history, because the old snapshots
            // describe a different document.
            _undo.Clear(); _redo.Clear(); _lastKind = EditKind.None;
            RebuildLineStarts();
            TextChanged?.Invoke(next);       // after the fields, like SetText: a handler may read/mutate the text back
        }
    }

    /// <summary>The caret's character index. Set to move the caret (clears any selection); the view scrolls to keep it visible.</summary>
    [System.ComponentModel.Description("The caret's character index. Set to move the caret (clears any selection); the view scrolls to keep it visible.")]
    public int CaretIndex
    {
        get => _caret;
        set { _caret = Math.Clamp(value, 0, _text.Length); _anchor = _caret; _blinkTime = 0f; }
    }

    /// <summary>Hint text shown muted while empty and unfocused.</summary>
    [System.ComponentModel.Description("Hint text shown muted while empty and unfocused.")]
    public string Placeholder { get; set; } = "";

    /// <summary>Paints the disabled surface and keeps the placeholder visible, while the box stays fully interactive — for a busy state that must not eat keystrokes.</summary>
    [System.ComponentModel.Description("Paints the disabled surface and keeps the placeholder visible, while the box stays fully interactive — for a busy state that must not eat keystrokes.")]
    public bool Dimmed { get; set; }

    /// <summary>Text size in logical pixels.</summary>
    [System.ComponentModel.Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    /// <summary>Render in a monospace (code) font — for JSON/code editing.</summary>
    [System.ComponentModel.Description("Render in a monospace (code) font — for JSON/code editing.")]
    public bool Monospace { get; set; }

    /// <summary>Show a left gutter with 1-based line numbers (code editing).</summary>
    [System.ComponentModel.Description("Show a left gutter with 1-based line numbers (code editing).")]
    public bool ShowLineNumbers { get; set; }

    /// <summary>Enter keeps the current line's indent; between { and } it splits onto three lines with the caret indented in the body (code editing).</summary>
    [System.ComponentModel.Description("Enter keeps the current line's indent; between { and } it splits onto three lines with the caret indented in the body (code editing).")]
    public bool AutoIndent { get; set; }

    /// <summary>The string inserted for one indentation level (spaces or a tab).</summary>
    [System.ComponentModel.Description("The string inserted for one indentation level (spaces or a tab).")]
    public string IndentUnit { get; set; } = "    ";

    /// <summary>Draw faint vertical guides at each indentation level (code editing).</summary>
    [System.ComponentModel.Description("Draw faint vertical guides at each indentation level (code editing).")]
    public bool ShowIndentGuides { get; set; }

    /// <summary>Wrap long lines at the control's width instead of letting them run off the right edge. Off by default — code
    /// reads better unwrapped, and the gutter/guides assume one row per line.</summary>
    [System.ComponentModel.Description("Wrap long lines at the control's width instead of letting them run off the right edge. Off by default — code reads better unwrapped, and the gutter/guides assume one row per line.")]
    public bool WordWrap { get; set; }

    /// <summary>Draw a dot for each space so whitespace is visible (code editing).</summary>
    [System.ComponentModel.Description("Draw a dot for each space so whitespace is visible (code editing).")]
    public bool RenderWhitespace { get; set; }

    /// <summary>Draw a vertical rule at this 0-based column (0 = off) — a width guide.</summary>
    [System.ComponentModel.Description("Draw a vertical rule at this 0-based column (0 = off) — a width guide.")]
    public int RulerColumn { get; set; }

    /// <summary>Tint the caret's line for orientation while editing.</summary>
    [System.ComponentModel.Description("Tint the caret's line for orientation while editing.")]
    public bool HighlightCurrentLine { get; set; }

    /// <summary>Optional syntax highlighter: maps the whole text to colored spans (absolute offsets). Recomputed on change. null follows the theme (plain Text color).</summary>
    [System.ComponentModel.Description("Optional syntax highlighter: maps the whole text to colored spans (absolute offsets). Recomputed on change. null follows the theme (plain Text color).")]
    public Func<string, IReadOnlyList<TextSpan>>? Highlighter
    {
        get => _highlighter;
        set { _highlighter = value; _spansDirty = true; }
    }

    /// <summary>Wavy underlines (absolute offsets, color = severity) drawn under the text — e.g. compiler
    /// diagnostics. null for none.</summary>
    [System.ComponentModel.Description("Wavy underlines (absolute offsets, color = severity) drawn under the text — e.g. compiler diagnostics. null for none.")]
    public IReadOnlyList<TextSpan>? Underlines { get; set; }

    /// <summary>Background highlights (absolute offsets, color) drawn behind the text — e.g. find matches.
    /// null for none.</summary>
    [System.ComponentModel.Description("Background highlights (absolute offsets, color) drawn behind the text — e.g. find matches. null for none.")]
    public IReadOnlyList<TextSpan>? Highlights { get; set; }

    /// <summary>0-based line indices marked with a breakpoint dot in the gutter (needs ShowLineNumbers).
    /// null for none.</summary>
    [System.ComponentModel.Description("0-based line indices marked with a breakpoint dot in the gutter (needs ShowLineNumbers). null for none.")]
    public ISet<int>? BreakpointLines { get; set; }

    /// <summary>A line-number gutter is pressed at the given 0-based document line (for toggling breakpoints).</summary>
    public event Action<int>? GutterClicked;

    /// <summary>Typing an opening bracket/quote inserts the closing one (surrounds a selection); typing a
    /// closing one over an auto-inserted match skips it.</summary>
    [System.ComponentModel.Description("Typing an opening bracket/quote inserts the closing one (surrounds a selection); typing a closing one over an auto-inserted match skips it.")]
    public bool AutoCloseBrackets { get; set; }

    private SKFont EditorFont() => Monospace
        ? Theme.Current.Typography.TextFont(MonoTypeface, FontSize)
        : Theme.Current.Typography.Font(FontSize);

    private enum EditKind { None, Type, Delete, Other }

    /// <summary>Raised whenever the text changes, with the new text.</summary>
    [System.ComponentModel.Description("Raised whenever the text changes, with the new text.")]
    public event Action<string>? TextChanged;

    /// <summary>Raised for each character the user types (after insertion) — drives editor features like
    /// completion.</summary>
    [System.ComponentModel.Description("Raised for each character the user types (after insertion) — drives editor features like completion.")]
    public event Action<char>? CharTyped;

    /// <summary>Vetoes a key press: return true to consume it without editing (e.g. while a suggestion popup
    /// is open, Up/Down/Tab/Enter/Escape navigate the suggestions rather than move the caret). Runs before the
    /// built-in editing keys.</summary>
    public Func<KeyEvent, bool>? KeyFilter { get; set; }

    /// <summary>Vetoes typed characters (e.g. a held key that must not also land in the text); eaten
    /// keystrokes don't snapshot undo either.</summary>
    public Func<char, bool>? CharFilter { get; set; }

    /// <summary>The on-screen position of the caret's bottom-left (in the element's own coordinate space) — for
    /// anchoring a popup (e.g. a completion list) near the caret.</summary>
    public SKPoint CaretBottom()
    {
        using var font = EditorFont();
        var top = PointAtIndex(_caret);
        return new SKPoint(top.X, top.Y + font.Spacing);
    }

    private bool HasSelection => _caret != _anchor;
    private int SelectionStart => Math.Min(_caret, _anchor);
    private int SelectionEnd => Math.Max(_caret, _anchor);

    // ── Line index ──

    private void RebuildLineStarts()
    {
        _lineStarts.Clear();
        _lineStarts.Add(0);
        for (int i = 0; i < _text.Length; i++)
            if (_text[i] == '\n') _lineStarts.Add(i + 1);
        _spansDirty = true;
    }

    /// <summary>Syntax-color spans, recomputed only when the text changes (not every frame).</summary>
    private IReadOnlyList<TextSpan> Spans()
    {
        if (_spansDirty)
        {
            var raw = _highlighter?.Invoke(_text);
            // Spans are sorted by start here, because DrawLine walks them in order and keeps a
            // running coverage cursor. A null result from the highlighter means no colouring.
            _spans = raw == null ? [] : raw.OrderBy(s => s.Start).ToList();
            _spansDirty = false;
        }
        return _spans;
    }

    private int LineOf(int index)
    {
        int i = _lineStarts.BinarySearch(index);
        // A miss returns the complement of the first larger entry, and one less than that is the
        // containing line. With starts {0, 4, 9}, index 6 gives ~i = 2, so line 1. An exact hit,
        // such as index 4 just after a newline, belongs to the line that starts there.
        return i >= 0 ? i : ~i - 1;
    }

    /// <summary>Recomputes the visual rows only when their inputs change — the text, the measured column
    /// width, or the wrap switch — not every frame, mirroring <see cref="Spans"/>.</summary>
    private void EnsureRows(SKFont font, float textWidth)
    {
        // A width change under half a pixel does not rebuild. Width only matters while wrapping,
        // so with WordWrap off only the text and the wrap switch are compared.
        if (_rowsText == _text && _rowsWrap == WordWrap
            && (!WordWrap || Math.Abs(_rowsWidth - textWidth) < 0.5f)) return;
        _rows.Clear();
        for (int line = 0; line < _lineStarts.Count; line++)
        {
            int start = LineStart(line), end = LineEnd(line);
            // A column with no positive width cannot wrap, so each document line then stays one
            // row.
            if (!WordWrap || textWidth <= 0f)
                _rows.Add(new Row(line, start, end, IsContinuation: false));
            else
                AppendWrapped(font, textWidth, line, start, end);
        }
        _rowsText = _text;
        _rowsWrap = WordWrap;
        _rowsWidth = textWidth;
    }

    /// <summary>Greedy word wrap of one document line into rows no wider than the text column: break at
    /// the last space that fits, else hard-break by grapheme. Rows partition the (space-inclusive) line,
    /// and the caret column + vertical movement read off these rows.</summary>
    private void AppendWrapped(SKFont font, float textWidth, int line, int start, int end)
    {
        int from = start;
        bool first = true;
        while (true)
        {
            string segment = _text[from..end];
            // An empty line still gets exactly one row so the caret can sit on it. Reaching the
            // end after a break adds no extra empty row.
            if (segment.Length == 0) { if (first) _rows.Add(new Row(line, from, end, IsContinuation: false)); return; }
            int fit = CharsThatFit(font, segment.AsSpan(), textWidth);
            if (fit >= segment.Length) { _rows.Add(new Row(line, from, end, !first)); return; }
            // This searches backwards from the last char that fits. With "ab cd" and fit = 4, the
            // search starts at index 3 and finds the space at 2, so the row is "ab " (cut 3) and
            // the next row starts at "cd".
            int cut = segment.LastIndexOf(' ', Math.Max(0, fit - 1));
            // A space at index 0 would give an empty row, so that case is treated like having no
            // space at all. At least one char is always consumed, which keeps the loop advancing.
            if (cut <= 0) cut = Math.Max(1, fit);              // hard break: no space fits, or one leads the piece
            else cut += 1;                                       // the space stays at the end of this row
            _rows.Add(new Row(line, from, from + cut, !first));
            from += cut;
            first = false;
        }
    }

    /// <summary>How many leading chars of text fit in width — at least one grapheme, so a too-narrow
    /// column still makes forward progress rather than looping on empty rows.</summary>
    private static int CharsThatFit(SKFont font, ReadOnlySpan<char> text, float width)
    {
        int chars = 0;
        float measured = 0f;
        while (chars < text.Length)
        {
            // A surrogate pair is measured and kept as one unit, so a row never splits it.
            int unit = chars + 1 < text.Length && char.IsHighSurrogate(text[chars]) ? 2 : 1;
            float u = font.MeasureText(text.Slice(chars, unit));
            // The first unit is always taken even when it alone is too wide, which is the
            // forward-progress guarantee.
            if (measured + u > width && chars > 0) break;
            measured += u;
            chars += unit;
        }
        return chars;
    }

    private int RowOf(int index)                                 // binary search: _rows partitions ascending indices
    {
        int lo = 0, hi = _rows.Count - 1;
        while (lo < hi)
        {
            // Rounding the midpoint up keeps the loop moving when lo and hi are adjacent, because
            // lo = mid always advances.
            int mid = (lo + hi + 1) / 2;
            if (_rows[mid].Start <= index) lo = mid; else hi = mid - 1;
        }
        // With no rows, hi starts at -1, the loop is skipped, and row 0 is returned.
        return Math.Max(0, lo);
    }

    private string RowText(Row row) => _text[row.Start..row.End];

    /// <summary>Measures the same row set <see cref="OnDraw"/> uses before keyboard navigation asks
    /// where a caret's vertical neighbour is.</summary>
    private void EnsureRowsForInput()
    {
        using var font = EditorFont();
        float gutter = GutterWidth(font);
        EnsureRows(font, Bounds.Right - Pad - (Bounds.Left + Pad + gutter));
    }

    /// <summary>Public for deterministic black-box tests; no render path.</summary>
    public int VisualRowCountForTest
    {
        get { EnsureRowsForInput(); return _rows.Count; }
    }
    public int RowLineForTest(int row)
    {
        EnsureRowsForInput(); return _rows[row].Line;
    }
    public int RowStartForTest(int row)
    {
        EnsureRowsForInput(); return _rows[row].Start;
    }
    public string RowTextForTest(int row)
    {
        EnsureRowsForInput(); return RowText(_rows[row]);
    }
    public float RowWidthForTest(int row)
    {
        EnsureRowsForInput(); using var font = EditorFont(); return font.MeasureText(RowText(_rows[row]));
    }
    public float TextColumnWidthForTest { get { using var font = EditorFont(); return Bounds.Right - Pad - (Bounds.Left + Pad + GutterWidth(font)); } }
    public float RowCentreYForTest(int row)
    {
        using var font = EditorFont(); var b = Bounds; return b.Top + Pad - _scrollY + (row + 0.5f) * font.Spacing;
    }
    public int CaretForTest => _caret;
    public void SetCaretForTest(int index)
    {
        SetCaret(index, extendSelection: false);
    }
    public void KeyDownForTest(KeyEvent e)
    {
        OnKeyDown(e);
    }

    private int LineStart(int line) => _lineStarts[line];

    /// <summary>
    /// The end excludes the '\n' itself. The last line runs to the end of the text.
    /// </summary>
    private int LineEnd(int line) => line + 1 < _lineStarts.Count ? _lineStarts[line + 1] - 1 : _text.Length;

    private string LineText(int line) => _text[LineStart(line)..LineEnd(line)];

    // ── Undo / redo ──
    // A snapshot (text + caret + anchor) is pushed before each edit; consecutive typing coalesces into
    // one step (typing a run then undoing removes the run, not character by character).

    private readonly Stack<EditSnapshot> _undo = new();
    private readonly Stack<EditSnapshot> _redo = new();
    private EditKind _lastKind = EditKind.None;
    private const float BreakpointLane = 14f;
    private const float GutterTextGap = 8f;

    private readonly record struct EditSnapshot(string Text, int Caret, int Anchor);

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    private void Snapshot(EditKind kind)
    {
        // Only Type after Type, or Delete after Delete, joins the previous step, and only when
        // there is a step to join. Other, and any change of kind, pushes a new snapshot and drops
        // the redo history.
        if (!(kind is EditKind.Type or EditKind.Delete && kind == _lastKind && _undo.Count > 0))
        {
            _undo.Push(new EditSnapshot(_text, _caret, _anchor));
            _redo.Clear();
        }
        _lastKind = kind;
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state goes onto the opposite stack first, so Undo followed by Redo returns
        // here.
        _redo.Push(new EditSnapshot(_text, _caret, _anchor));
        RestoreSnapshot(_undo.Pop());
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(new EditSnapshot(_text, _caret, _anchor));
        RestoreSnapshot(_redo.Pop());
    }

    private void RestoreSnapshot(EditSnapshot s)
    {
        _text = s.Text;
        _caret = Math.Clamp(s.Caret, 0, _text.Length);
        _anchor = Math.Clamp(s.Anchor, 0, _text.Length);
        _blinkTime = 0f;
        // After an undo or redo, the next keystroke always starts a new step instead of merging
        // into the restored one.
        _lastKind = EditKind.None;
        RebuildLineStarts();
        TextChanged?.Invoke(_text);
    }

    // ── code-editing commands ──

    private void SetTextAndSelection(string text, int caret, int anchor)
    {
        _text = text; _caret = Math.Clamp(caret, 0, text.Length); _anchor = Math.Clamp(anchor, 0, text.Length);
        _blinkTime = 0f; RebuildLineStarts(); TextChanged?.Invoke(text);
    }

    /// <summary>0-based start (inclusive) of the selection, or the caret when none (use <see cref="HasSelection"/>).</summary>
    public int SelectionStartIndex => SelectionStart;
    /// <summary>0-based end (exclusive) of the selection, or the caret when none.</summary>
    public int SelectionEndIndex => SelectionEnd;
    /// <summary>The currently selected text ("" when nothing is selected).</summary>
    public string SelectedText => _text[SelectionStart..SelectionEnd];
    /// <summary>Set the selection from an anchor (selection start) to the caret (selection end), clamped to the text.</summary>
    public void Select(int anchor, int caret) { _anchor = Math.Clamp(anchor, 0, _text.Length); _caret = Math.Clamp(caret, 0, _text.Length); _blinkTime = 0f; }
    /// <summary>True when the selection spans at least two lines.</summary>
    public bool HasMultilineSelection => SelectionStart != SelectionEnd && LineOf(SelectionStart) != LineOf(SelectionEnd);

    /// <summary>Inserts text at the caret, replacing any selection — a programmatic sibling of typing (for completion etc.). Pushes an undo snapshot.</summary>
    public void InsertText(string s) { Snapshot(EditKind.Other); Insert(s); }

    /// <summary>Replace the <c>length</c> characters at <c>start</c> with <c>replacement</c> and put the caret after it (for completion: replace the current word). One undo step.</summary>
    public void ReplaceRange(int start, int length, string replacement)
    {
        start = Math.Clamp(start, 0, _text.Length);
        length = Math.Clamp(length, 0, _text.Length - start);
        Snapshot(EditKind.Other);
        string updated = _text[..start] + replacement + _text[(start + length)..];
        int caret = start + replacement.Length;
        SetTextAndSelection(updated, caret, caret);
    }

    private bool TryAutoClose(char c)
    {
        // A quote or closer typed right before the same char only steps over it. This applies
        // whether or not that char was auto-inserted, and never with a selection.
        if (c is '"' or '\'' or ')' or ']' or '}' && !HasSelection && _caret < _text.Length && _text[_caret] == c)
        { SetCaret(_caret + 1, false); return true; }        // type-over the auto-inserted closer
        // An unmatched closer reports false, so OnTextInput inserts it as normal typing.
        if (c is ')' or ']' or '}') return false;           // a stray closer inserts plainly (no smart suppression)
        if (!Openers.TryGetValue(c, out char close)) return false;
        Snapshot(EditKind.Other);
        if (HasSelection)
        {
            int s = SelectionStart, e = SelectionEnd;
            string mid = _text[s..e];
            // The selection is wrapped and stays selected inside the pair. Selecting "ab" at 3 and
            // typing '(' gives "(ab)" with the anchor at 4 and the caret at 6.
            SetTextAndSelection(_text[..s] + c + mid + close + _text[e..], s + 1 + mid.Length, s + 1);
        }
        else SetTextAndSelection(_text.Insert(_caret, "" + c + close), _caret + 1, _caret + 1);
        return true;
    }

    /// The [first, last] line indices covered by the selection (or just the caret's line).
    private (int First, int Last) SelectedLineRange()
    {
        int first = LineOf(SelectionStart), last = LineOf(SelectionEnd);
        // A selection that ends exactly at the start of a line does not include that line.
        // Selecting lines 2 and 3 fully, up to the start of line 4, acts on lines 2 and 3 only.
        if (SelectionEnd > SelectionStart && SelectionEnd == LineStart(last) && last > first) last--;
        return (first, last);
    }

    /// <summary>Toggle a target language's line comment (token, eg "//") on the selected lines: add it at the
    /// minimum indent when not all non-blank lines are commented, else remove it (the Toggle Line Comment command).</summary>
    public void ToggleLineComment(string token)
    {
        var (first, last) = SelectedLineRange();
        var lines = Enumerable.Range(first, last - first + 1).Select(LineText).ToList();
        // Blank lines are ignored when checking, so one commented line plus blanks counts as all
        // commented. An all-blank range also counts as all commented.
        bool allCommented = lines.Where(l => l.TrimStart().Length > 0).All(l => l.TrimStart().StartsWith(token, StringComparison.Ordinal));
        Snapshot(EditKind.Other);
        var result = lines.Select(l => {
            if (l.TrimStart().Length == 0) return l;
            if (allCommented) {
                int at = l.IndexOf(token, StringComparison.Ordinal);
                // One space after the token is removed as well, which undoes the "token " that the
                // add branch inserts.
                int len = at + token.Length < l.Length && l[at + token.Length] == ' ' ? token.Length + 1 : token.Length;
                return l.Remove(at, len);
            }
            int indent = l.Length - l.TrimStart().Length;
            // The token goes after the line's own leading whitespace, not at column 0.
            return l[..indent] + token + " " + l[indent..];
        }).ToList();
        string updated = _text[..LineStart(first)] + string.Join("\n", result) + _text[LineEnd(last)..];
        // The result is selected as a whole block, with the anchor at the first line's start and
        // the caret after the last changed line.
        SetTextAndSelection(updated, LineStart(first) + string.Join("\n", result).Length, LineStart(first));
    }

    /// <summary>Move the selected lines up (-1) or down (+1) by one line as a block.</summary>
    public void MoveLines(int direction)
    {
        var (first, last) = SelectedLineRange();
        if (direction < 0 && first == 0) return;
        // The block cannot move past the first or last line, so those calls do nothing and push no
        // undo step.
        if (direction > 0 && last >= _lineStarts.Count - 1) return;
        Snapshot(EditKind.Other);
        var lines = _text.Split('\n').ToList();
        var block = lines.GetRange(first, last - first + 1);
        lines.RemoveRange(first, last - first + 1);
        lines.InsertRange(first + direction, block);
        string updated = string.Join("\n", lines);
        int newFirst = first + direction;
        // The caret lands at the start of the block's first line in its new position, and the
        // selection is dropped.
        int caret = LineIndexOf(updated, newFirst);
        SetTextAndSelection(updated, caret, caret);
    }

    /// <summary>Copy the selected lines immediately below.</summary>
    public void DuplicateLines()
    {
        var (first, last) = SelectedLineRange();
        Snapshot(EditKind.Other);
        var lines = _text.Split('\n').ToList();
        var block = lines.GetRange(first, last - first + 1);
        lines.InsertRange(last + 1, block);
        string updated = string.Join("\n", lines);
        int caret = LineIndexOf(updated, last + 1);
        SetTextAndSelection(updated, caret, caret);
    }

    /// <summary>Delete the selected lines entirely.</summary>
    public void DeleteLines()
    {
        var (first, last) = SelectedLineRange();
        Snapshot(EditKind.Other);
        var lines = _text.Split('\n').ToList();
        // The count is capped so it never runs past the end of the split list.
        lines.RemoveRange(first, Math.Min(last - first + 1, lines.Count - first));
        string updated = string.Join("\n", lines);
        // The caret goes to the line that now takes the deleted block's place. When the last lines
        // were deleted, it goes to the new last line instead.
        int caret = LineIndexOf(updated, Math.Min(first, Math.Max(0, updated.Split('\n').Length - 1)));
        SetTextAndSelection(updated, caret, caret);
    }

    /// <summary>Indent every selected line one unit (Tab with a multi-line selection), keeping the selection.</summary>
    public void IndentSelection(string unit = "    ")
    {
        var (first, last) = SelectedLineRange();
        // A position on block line k moves right by one unit for each block line up to and
        // including k. With a 4-char unit, first = 2, and the caret on line 3, the caret moves by
        // 8. Positions past the block move by the whole block's growth.
        int Adjust(int position, int line) => line >= first ? position + unit.Length * (Math.Min(line, last) - first + 1) : position;
        Snapshot(EditKind.Other);
        // Lines are captured before the edit, because Adjust needs the original line numbers.
        int beforeCaretLine = LineOf(_caret), beforeAnchorLine = LineOf(_anchor);
        var lines = _text.Split('\n').ToList();
        for (int i = first; i <= last && i < lines.Count; i++) lines[i] = unit + lines[i];
        SetTextAndSelection(string.Join("\n", lines), Adjust(_caret, beforeCaretLine), Adjust(_anchor, beforeAnchorLine));
    }

    /// <summary>Remove one unit of leading indent from every selected line (Shift+Tab), keeping the selection. Returns true if anything changed.</summary>
    public bool OutdentSelection(string unit = "    ")
    {
        var (first, last) = SelectedLineRange();
        Snapshot(EditKind.Other);
        int beforeCaretLine = LineOf(_caret), caretColumn = _caret - LineStart(beforeCaretLine);
        int beforeAnchorLine = LineOf(_anchor), anchorColumn = _anchor - LineStart(beforeAnchorLine);
        var lines = _text.Split('\n').ToList();
        var removed = new int[Math.Max(0, last - first + 1)];
        // The result subtracts the indent removed from earlier block lines, plus at most the
        // position's own column on its line. A caret inside the removed indent therefore lands at
        // the new line start instead of on the previous line.
        int Adjust(int position, int line, int column) {
            if (line < first) return position;
            int before = 0; for (int i = first; i < Math.Min(line, last + 1); i++) before += removed[i - first];
            int removedOnLine = line <= last ? Math.Min(column, removed[line - first]) : 0;
            return position - before - removedOnLine;
        }
        for (int i = first; i <= last && i < lines.Count; i++)
        {
            var line = lines[i];
            // A full unit is removed first, then a single tab. If neither matches, up to one
            // unit's length of leading spaces is removed.
            int n = line.StartsWith(unit, StringComparison.Ordinal) ? unit.Length
                  : line.StartsWith("\t", StringComparison.Ordinal) ? 1
                  : 0;
            if (n == 0) for (; n < line.Length && n < unit.Length && line[n] == ' '; n++) { }
            removed[i - first] = n;
            lines[i] = line[n..];
        }
        SetTextAndSelection(string.Join("\n", lines), Adjust(_caret, beforeCaretLine, caretColumn), Adjust(_anchor, beforeAnchorLine, anchorColumn));
        return removed.Any(r => r > 0);
    }

    /// <summary>The index of the first character of a given 0-based line in a string.</summary>
    private static int LineIndexOf(string text, int line)
    {
        int index = 0;
        // A line past the end maps to the text length.
        for (int l = 0; l < line; l++) { int next = text.IndexOf('\n', index); if (next < 0) return text.Length; index = next + 1; }
        return index;
    }

    public override void Update(float deltaSeconds)
    {
        _blinkTime += deltaSeconds;
        base.Update(deltaSeconds);
    }

    protected internal override void OnFocusGained() { _blinkTime = 0f; }
    /// <summary>
    /// Losing focus collapses the selection to the caret.
    /// </summary>
    protected internal override void OnFocusLost() { _anchor = _caret; }

    protected internal override void OnPointerDown(PointerEvent e)
    {
        // Gutter clicks only count when there is a listener. Without one, a press in the gutter
        // places the caret like anywhere else.
        if (ShowLineNumbers && GutterClicked != null)
        {
            using var gutterFont = EditorFont();
            if (e.Position.X < Bounds.Left + Pad + GutterWidth(gutterFont))
            {
                EnsureRows(gutterFont, Bounds.Right - Pad - (Bounds.Left + Pad + GutterWidth(gutterFont)));
                // The row is found from the scrolled y and clamped, so a click below the last row
                // reports the last line.
                int row = Math.Clamp((int)((e.Position.Y - (Bounds.Top + Pad) + _scrollY) / gutterFont.Spacing),
                                     0, Math.Max(0, _rows.Count - 1));
                // The event always reports a document line, so every row of a wrapped line gives
                // the same number.
                GutterClicked(_rows.Count > 0 ? _rows[row].Line : 0);
                return;
            }
        }
        _caret = IndexFromPoint(e.Position);
        _anchor = _caret;
        _blinkTime = 0f;
    }

    /// <summary>
    /// The hover test leaves out the gap between the numbers and the text, while a press on that
    /// gap still counts as the gutter.
    /// </summary>
    private bool InGutter(SKPoint point) { if (!ShowLineNumbers) return false; using var f = EditorFont(); SKRect b = Bounds; return point.X < b.Left + Pad + GutterWidth(f) - GutterTextGap; }
    protected internal override void OnPointerMove(PointerEvent e)
    {
        Cursor = GutterClicked != null && InGutter(e.Position) ? CursorType.Pointer : CursorType.IBeam;
        // Without a pressed button, movement only reports hover. While pressed, moving drags the
        // caret and leaves the anchor in place, which extends the selection.
        if (!IsPressed) { PointerHovered?.Invoke(e.Position); return; }
        _caret = IndexFromPoint(e.Position);
        _blinkTime = 0f;
    }

    protected internal override void OnPointerLeave() => PointerExited?.Invoke();

    /// <summary>Fires when the pointer hovers over the text (for hover tooltips); reports the hovered point.</summary>
    public event Action<SKPoint>? PointerHovered;
    /// <summary>Fires when the pointer leaves the text area.</summary>
    public event Action? PointerExited;

    /// <summary>The 0-based character index under a point (exposed for hover hit-testing).</summary>
    public int IndexAtPoint(SKPoint point) => IndexFromPoint(point);

    /// <summary>The top/baseline point of a character index (for anchoring a hover tooltip).</summary>
    public SKPoint PointAtIndex(int index)
    {
        using var font = EditorFont();
        index = Math.Clamp(index, 0, Text.Length);
        EnsureRows(font, Bounds.Right - Pad - (Bounds.Left + Pad + GutterWidth(font)));
        int line = RowOf(index);
        int col = index - _rows[line].Start;
        float x = Bounds.Left + Pad + GutterWidth(font) + font.MeasureText(RowText(_rows[line]).AsSpan(0, col));
        float y = Bounds.Top + Pad + line * font.Spacing - _scrollY;
        return new SKPoint(x, y);
    }

    protected internal override bool OnScroll(float delta)
    {
        using var font = EditorFont();
        EnsureRowsForInput();
        // The 20 extra pixels cover the top and bottom padding. If everything fits, the event is
        // not consumed, so an outer container can scroll.
        float contentHeight = _rows.Count * font.Spacing + 20;
        if (contentHeight <= Bounds.Height) return false;
        // One wheel unit scrolls two rows, clamped so the last row stays in view.
        _scrollY = Math.Clamp(_scrollY - delta * font.Spacing * 2, 0, contentHeight - Bounds.Height);
        return true;
    }

    protected internal override void OnTextInput(char c)
    {
        // Control chars are dropped here. A newline only arrives through the Enter key or a paste.
        if (c < 32 || c == 127) return;
        if (CharFilter?.Invoke(c) == true) return;            // the key is caught app-side
        // An auto-close or type-over still reports the char, so completion keeps working.
        if (AutoCloseBrackets && TryAutoClose(c)) { CharTyped?.Invoke(c); return; }
        Snapshot(EditKind.Type);
        Insert(c.ToString());
        CharTyped?.Invoke(c);
    }

    protected internal override bool OnKeyDown(KeyEvent e)
    {
        if (KeyFilter?.Invoke(e) == true) return true;
        switch (e.Key)
        {
            case Key.Left: MoveHorizontal(-1, e); return true;
            case Key.Right: MoveHorizontal(1, e); return true;
            case Key.Up: MoveVertical(-1, e.Shift); return true;
            case Key.Down: MoveVertical(1, e.Shift); return true;
            case Key.Home: SetCaret(e.IsShortcut ? 0 : LineStart(LineOf(_caret)), e.Shift); return true;
            case Key.End: SetCaret(e.IsShortcut ? _text.Length : LineEnd(LineOf(_caret)), e.Shift); return true;
            // The snapshot is taken before the edit, so undoing removes the whole newline and its
            // indent in one step.
            case Key.Enter: Snapshot(EditKind.Other); if (AutoIndent) SmartNewline(); else Insert("\n"); return true;   // multi-line editor: Enter is a newline; SmartNewline keeps/extends the indent
            case Key.Backspace: Snapshot(EditKind.Delete); Backspace(); return true;
            case Key.Delete: Snapshot(EditKind.Delete); DeleteForward(); return true;
            case Key.A when e.IsShortcut: _anchor = 0; _caret = _text.Length; return true;
            case Key.C when e.IsShortcut: CopySelection(); return true;
            // A cut is recorded as a Delete step, so Backspace or Delete pressed right after it is
            // merged into the same undo step.
            case Key.X when e.IsShortcut: Snapshot(EditKind.Delete); CopySelection(); DeleteSelection(); return true;
            case Key.V when e.IsShortcut:
                string? clip = Scene?.Clipboard?.GetText();
                // A pasted text gets CR and CRLF turned into '\n' and other control chars removed,
                // which keeps the line index consistent.
                if (clip != null) { Snapshot(EditKind.Other); Insert(Sanitize(clip)); }
                return true;
            default: return false;
        }
    }

    private void MoveHorizontal(int direction, KeyEvent e)
    {
        if (e.IsShortcut) { int line = LineOf(_caret); SetCaret(direction < 0 ? LineStart(line) : LineEnd(line), e.Shift); return; }
        int next;
        // Left or Right without Shift collapses a selection to its near edge instead of moving the
        // caret one char.
        if (HasSelection && !e.Shift) next = direction < 0 ? SelectionStart : SelectionEnd;
        else
        {
            next = _caret + direction;
            // The caret steps over the low half, so it never lands inside a surrogate pair.
            if (next > 0 && next < _text.Length && char.IsLowSurrogate(_text[next])) next += direction;
        }
        SetCaret(next, e.Shift);
    }

    private void MoveVertical(int direction, bool extend)
    {
        EnsureRowsForInput();
        // Rows are measured just as drawing measures them, so Up and Down follow wrapped rows
        // rather than document lines.
        if (_rows.Count == 0) { SetCaret(direction < 0 ? 0 : _text.Length, extend); return; }
        int current = RowOf(_caret);                              // caret lands at the matching offset in the neighbour
        int column = _caret - _rows[current].Start;               // row, clamped to that row's length, so it
        int target = Math.Clamp(current + direction, 0, _rows.Count - 1);  // can land mid-line after wrapping
        // Moving past the first or last row puts the caret at the very start or end of the text.
        if (target == current) { SetCaret(direction < 0 ? 0 : _text.Length, extend); return; }
        var t = _rows[target];
        // The column offset is kept, clamped to the target row's length. On a row that ends in
        // '\n', the end is before the newline.
        SetCaret(t.Start + Math.Min(column, t.End - t.Start), extend);
    }

    private void SetCaret(int index, bool extendSelection)
    {
        _caret = Math.Clamp(index, 0, _text.Length);
        if (!extendSelection) _anchor = _caret;
        _blinkTime = 0f;
    }

    private void Backspace()
    {
        if (HasSelection) { DeleteSelection(); return; }
        if (_caret == 0) return;
        // Backspace removes a whole surrogate pair when the caret follows one.
        int len = _caret >= 2 && char.IsLowSurrogate(_text[_caret - 1]) ? 2 : 1;
        SetText(_text.Remove(_caret - len, len), _caret - len);
    }

    private void DeleteForward()
    {
        if (HasSelection) { DeleteSelection(); return; }
        if (_caret >= _text.Length) return;
        int len = _caret + 1 < _text.Length && char.IsHighSurrogate(_text[_caret]) ? 2 : 1;
        SetText(_text.Remove(_caret, len), _caret);
    }

    private void DeleteSelection()
    {
        if (!HasSelection) return;
        SetText(_text.Remove(SelectionStart, SelectionEnd - SelectionStart), SelectionStart);
    }

    /// <summary>Inserts a newline, keeping the current line's indentation; after a { it indents one more level, and
    /// between { and } it splits onto three lines with the caret on the indented body line.</summary>
    private void SmartNewline()
    {
        if (HasSelection) DeleteSelection();
        int at = _caret;
        int lineStart = LineStart(LineOf(at));
        int j = lineStart; while (j < _text.Length && (_text[j] == ' ' || _text[j] == '\t')) j++;
        string indent = _text[lineStart..j];                     // existing indentation of the current line
        // Whitespace before the caret is skipped, so "{   " followed by Enter still counts as
        // following a brace.
        int p = at - 1; while (p >= 0 && (_text[p] == ' ' || _text[p] == '\t')) p--;
        char before = p >= 0 ? _text[p] : '\0', after = at < _text.Length ? _text[at] : '\0';
        if (before == '{')
        {
            string body = indent + IndentUnit;
            // After inserting, the caret goes onto the middle line at the end of the body indent:
            // one char past the first '\n', plus the body's length. With at = 10 and a 4-char
            // body, the caret ends at 15.
            if (after == '}') { Insert("\n" + body + "\n" + indent); SetCaret(at + 1 + body.Length, false); }   // caret on the body line
            else Insert("\n" + body);
        }
        else Insert("\n" + indent);
    }

    private void Insert(string s)
    {
        if (s.Length == 0) return;
        int start = SelectionStart;
        // Any selection is replaced by the insert, and the caret ends right after the inserted
        // text.
        string rest = HasSelection ? _text.Remove(start, SelectionEnd - start) : _text;
        SetText(rest.Insert(start, s), start + s.Length);
    }

    private void SetText(string text, int caret)
    {
        _text = text;
        _caret = Math.Clamp(caret, 0, text.Length);
        _anchor = _caret;
        _blinkTime = 0f;
        RebuildLineStarts();
        TextChanged?.Invoke(text);
    }

    private void CopySelection()
    {
        if (!HasSelection || Scene?.Clipboard is not { } clipboard) return;
        clipboard.SetText(_text[SelectionStart..SelectionEnd]);
    }

    private static string Sanitize(string s) =>
        new(s.Replace("\r\n", "\n").Replace('\r', '\n').Where(c => c == '\n' || c >= ' ' && c != 127).ToArray());

    private float GutterWidth(SKFont font)
    {
        if (!ShowLineNumbers) return 0;
        // The width follows the digit count of the highest line number, so the text column shifts
        // when, for example, line 100 appears.
        return BreakpointLane + font.MeasureText(_lineStarts.Count.ToString()) + GutterTextGap + 6f;
    }

    private int IndexFromPoint(SKPoint point)
    {
        using var font = EditorFont();
        float gutter = GutterWidth(font);
        float textWidth = Bounds.Right - Pad - (Bounds.Left + Pad + gutter);
        EnsureRows(font, textWidth);
        // The row is chosen from the scrolled y and clamped, so a point above or below the text
        // hits the first or last row.
        int row = Math.Clamp((int)((point.Y - (Bounds.Top + Pad) + _scrollY) / font.Spacing), 0, _rows.Count - 1);
        var r = _rows[row];
        string rowText = RowText(r);
        float x = point.X - (Bounds.Left + Pad + gutter);
        // The caret goes to the char boundary nearest the x offset, starting from the row start.
        // Boundaries inside a surrogate pair are skipped.
        int index = 0; float best = Math.Abs(x);
        for (int i = 1; i <= rowText.Length; i++)
        {
            if (i < rowText.Length && char.IsLowSurrogate(rowText[i])) continue;
            float d = Math.Abs(x - font.MeasureText(rowText.AsSpan(0, i)));
            if (d < best) { index = i; best = d; }
        }
        // The row-local index is turned back into a document offset.
        return r.Start + index;                                  // this row's offset within the document
    }

    // ── Drawing ──

    // Brackets open a closer; closers over a match are skipped (type-over) instead of doubled.
    private static readonly Dictionary<char, char> Openers = new() { ['('] = ')', ['{'] = '}', ['['] = ']', ['"'] = '"', ['\''] = '\'' };

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData t = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        // Dimmed paints like disabled, but the box stays interactive underneath.
        bool inert = !enabled || Dimmed;
        float radius = t.CornerRadius.Medium;
        using var font = EditorFont();
        float lineHeight = font.Spacing;
        SKRect textBounds = new SKRect(Bounds.Left + Pad, Bounds.Top + Pad, Bounds.Right - Pad, Bounds.Bottom - Pad);
        float gutterWidth = GutterWidth(font);
        float textLeft = textBounds.Left + gutterWidth;

        using var bg = new SKPaint { Color = inert ? t.Color.ControlDisabled : t.Color.AppBackground, IsAntialias = true };
        canvas.DrawRoundRect(Bounds, radius, radius, bg);
        if (ShowLineNumbers && gutterWidth > 0)
        {
            // the gutter's own surface, a shade off the editor
            using var gut = new SKPaint { Color = t.Color.Surface, IsAntialias = true };
            canvas.Save(); using var cl = new SKRoundRect(Bounds, radius, radius); canvas.ClipRoundRect(cl);
            canvas.DrawRect(new SKRect(Bounds.Left, Bounds.Top, textBounds.Left + gutterWidth - GutterTextGap, Bounds.Bottom), gut);
            canvas.Restore();
        }
        bg.Style = SKPaintStyle.Stroke; bg.StrokeWidth = IsFocused ? 2f : 1.5f;
        bg.Color = inert ? t.Color.BorderDisabled
                         : (IsFocused ? t.Color.Accent : (IsHovered ? t.Color.AccentHover : t.Color.Border));
        canvas.DrawRoundRect(Bounds, radius, radius, bg);

        if (_text.Length == 0)
        {
            // The placeholder replaces the whole text area, caret included. A focused empty box
            // that is not dimmed falls through so its caret blinks.
            if ((!IsFocused || Dimmed) && Placeholder.Length > 0)
            {
                using var hint = new SKPaint { Color = t.Color.TextMuted, IsAntialias = true };
                canvas.DrawText(Placeholder, textLeft, textBounds.Top - font.Metrics.Ascent, SKTextAlign.Left, font, hint);
                return;
            }
        }

        EnsureRows(font, textBounds.Right - textLeft);        // wrapping breaks the rows at what columns fit, not at newlines
        int caretLine = RowOf(_caret);                        // the caret's visual row (so it scrolls into view and tints)
        float caretTop = caretLine * lineHeight;
        float viewHeight = textBounds.Height;
        // The caret row is scrolled into view before the offset is clamped, so deleting rows can
        // never leave the view scrolled past the end.
        if (caretTop - _scrollY < 0) _scrollY = caretTop;
        else if (caretTop + lineHeight - _scrollY > viewHeight) _scrollY = caretTop + lineHeight - viewHeight;
        _scrollY = Math.Clamp(_scrollY, 0, Math.Max(0, _rows.Count * lineHeight - viewHeight));

        canvas.Save();
        canvas.ClipRect(textBounds);
        canvas.Translate(0, -_scrollY);
        int firstLine = Math.Max(0, (int)(_scrollY / lineHeight));
        // One row past the viewport is drawn, which covers a row cut off at the bottom edge.
        int lastLine = Math.Min(_rows.Count - 1, (int)((_scrollY + viewHeight) / lineHeight) + 1);
        // Only a disabled box greys its text. A dimmed one keeps the normal colour.
        SKColor textColor = enabled ? t.Color.Text : t.Color.TextDisabled;   // dimmed keeps full color (it isn't "disabled")

        using var textPaint = new SKPaint { Color = textColor, IsAntialias = true };
        using var selectionPaint = new SKPaint { Color = t.Color.Selection };
        var spans = Spans();                                  // (recomputed only when the text changed)
        float spaceW = font.MeasureText(" ");
        float unitW = font.MeasureText(IndentUnit.Length > 0 ? IndentUnit : "    ");

        // Tint the caret's line (orientation while editing).
        if (HighlightCurrentLine && IsFocused && !HasSelection)
        {
            using var curPaint = new SKPaint { Color = t.Color.Selection.WithAlpha(40) };
            float y = textBounds.Top + caretLine * lineHeight;
            canvas.DrawRect(new SKRect(textBounds.Left, y, textBounds.Right, y + lineHeight), curPaint);
        }

        for (int row = firstLine; row <= lastLine; row++)
        {
            var rowInfo = _rows[row];                       // line + the document span this visual row covers
            int line = rowInfo.Line;
            float rowTop = textBounds.Top + row * lineHeight;
            float baseline = rowTop - font.Metrics.Ascent;
            int lineStart = rowInfo.Start, lineEnd = rowInfo.End;    // selection works in offsets within the row
            string lineText = RowText(rowInfo);

            if (Highlights is { Count: > 0 } hl)              // find-match highlights: behind the text, under the selection
                foreach (var s in hl)
                    if (s.Start + s.Length > lineStart && s.Start < lineEnd)
                    {
                        // Each span is clipped to the part that falls inside this row.
                        int from = Math.Max(0, s.Start - lineStart), to = Math.Min(lineText.Length, s.Start + s.Length - lineStart);
                        float x1 = textLeft + font.MeasureText(lineText.AsSpan(0, from)), x2 = textLeft + font.MeasureText(lineText.AsSpan(0, to));
                        using var hlPaint = new SKPaint { Color = s.Color };
                        canvas.DrawRect(new SKRect(x1, rowTop, x2, rowTop + lineHeight), hlPaint);
                    }
            // Adding 1 to the end counts the newline, so a selection that starts right on it still
            // marks this row.
            if (IsFocused && HasSelection && SelectionStart < lineEnd + 1 && SelectionEnd > lineStart)
            {
                int from = Math.Max(SelectionStart, lineStart) - lineStart, to = Math.Min(SelectionEnd, lineEnd) - lineStart;
                float x1 = textLeft + font.MeasureText(lineText.AsSpan(0, from));
                float x2 = textLeft + font.MeasureText(lineText.AsSpan(0, to));
                // This draws a short stub past a line's real end, so a selection running through
                // the newline is visible even on an empty line.
                if (SelectionEnd > lineEnd && lineEnd == LineEnd(line)) x2 += 4;   // the selection continues past this line's newline
                canvas.DrawRect(new SKRect(x1, rowTop, x2, rowTop + lineHeight), selectionPaint);
            }

            if (ShowLineNumbers && !rowInfo.IsContinuation)      // the line number sits beside a wrapped piece's first row only
            {
                using var lineNum = new SKPaint { Color = t.Color.TextMuted, IsAntialias = true };
                string num = (line + 1).ToString();
                // Numbers are right-aligned against the gap before the text.
                float nx = textBounds.Left + gutterWidth - GutterTextGap - 6f - font.MeasureText(num);
                canvas.DrawText(num, nx, baseline, SKTextAlign.Left, font, lineNum);
                if (BreakpointLines is { Count: > 0 } bps && bps.Contains(line))
                {                                               // red breakpoint dot, left of the number
                    using var bp = new SKPaint { Color = new SKColor(0xE5, 0x1C, 0x2E), IsAntialias = true };
                    canvas.DrawCircle(textBounds.Left + 7f, rowTop + lineHeight / 2, 4f, bp);
                }
            }

            // Faint vertical guides at each indentation level across the line's leading whitespace.
            if (ShowIndentGuides && unitW > 0)
            {
                int lead = 0; while (lead < lineText.Length && (lineText[lead] == ' ' || lineText[lead] == '\t')) lead++;
                float leadWidth = font.MeasureText(lineText.AsSpan(0, lead));
                using var guide = new SKPaint { Color = t.Color.Border.WithAlpha(90), StrokeWidth = 1f };
                // Guides are drawn only at full indent steps inside the leading whitespace. The 1
                // px slack leaves out a guide that would fall on the first char.
                for (float gx = textLeft + unitW; gx < textLeft + leadWidth - 1f; gx += unitW)
                    canvas.DrawLine(gx, rowTop, gx, rowTop + lineHeight, guide);
            }

            DrawLine(canvas, font, textPaint, textLeft, baseline, lineText, lineStart, lineEnd, textColor, spans);

            if (RenderWhitespace)                          // dots mark where the spaces are
            {
                using var ws = new SKPaint { Color = t.Color.TextMuted.WithAlpha(120), IsAntialias = true };
                for (int i = 0; i < lineText.Length; i++)
                    if (lineText[i] == ' ')
                        canvas.DrawCircle(textLeft + font.MeasureText(lineText.AsSpan(0, i)) + spaceW / 2f, rowTop + lineHeight / 2f, 1f, ws);
            }

            // Squiggly error underlines (compiler diagnostics) along this line.
            if (Underlines is { Count: > 0 } u)
                DrawUnderlines(canvas, font, textLeft, rowTop + lineHeight - 2, lineText, lineStart, lineEnd, u);
        }

        // Width guide: a vertical rule at a fixed column.
        if (RulerColumn > 0)
        {
            using var rulerPaint = new SKPaint { Color = t.Color.Border.WithAlpha(110), StrokeWidth = 1f };
            // The column is counted in space widths, which lines up exactly only with a monospace
            // font.
            float rx = textLeft + RulerColumn * spaceW;
            canvas.DrawLine(rx, textBounds.Top, rx, textBounds.Top + _rows.Count * lineHeight, rulerPaint);
        }

        // The caret shows for the first half of each blink period. Moving or editing resets the
        // timer, so the caret is visible right after.
        if (IsFocused && !HasSelection && (_blinkTime % BlinkPeriod) < BlinkPeriod / 2)
        {
            var caretRow = _rows[caretLine];                      // the caret's visual row
            int column = _caret - caretRow.Start;
            float x = textLeft + font.MeasureText(RowText(caretRow).AsSpan(0, column));
            float y = textBounds.Top + caretLine * lineHeight;
            using var caretPaint = new SKPaint { Color = t.Color.Text, StrokeWidth = 1.5f, IsAntialias = true };
            canvas.DrawLine(x, y + 1, x, y + lineHeight - 1, caretPaint);
        }
        canvas.Restore();
    }

    /// <summary>One row's, offset-bounded (so a wrapped row colors only its own piece): syntax spans clipped
    /// into uncolored gaps (default color) and spans (each its own color).</summary>
    private static void DrawLine(SKCanvas canvas, SKFont font, SKPaint textPaint, float textLeft, float baseline,
        string lineText, int lineStart, int lineEnd, SKColor defaultColor, IReadOnlyList<TextSpan> spans)
    {
        void Emit(int from, int to, SKColor color)
        {
            if (to <= from) return;
            float x = textLeft + font.MeasureText(lineText.AsSpan(0, from));
            textPaint.Color = color;
            canvas.DrawText(lineText[from..to], x, baseline, SKTextAlign.Left, font, textPaint);
        }

        int len = lineText.Length;
        if (len == 0) return;
        if (spans.Count == 0) { textPaint.Color = defaultColor; canvas.DrawText(lineText, textLeft, baseline, SKTextAlign.Left, font, textPaint); return; }
        // Spans may overlap. The cursor makes sure each char is drawn once, in the colour of the
        // earliest span that reaches it.
        int cursor = 0;                                  // coverage within this line (spans are document-ordered)
        foreach (var span in spans)
        {
            // Spans that end before or start after this row are skipped.
            if (span.Start + span.Length <= lineStart || span.Start >= lineEnd) continue;
            int from = Math.Max(0, span.Start - lineStart), to = Math.Min(len, span.Start + span.Length - lineStart);
            if (from > cursor) Emit(cursor, from, defaultColor);
            Emit(Math.Max(from, cursor), to, span.Color);
            cursor = Math.Max(cursor, to);
        }
        if (cursor < len) Emit(cursor, len, defaultColor);
    }

    /// <summary>Draws wavy error underlines under the parts of a row (offsets in the row's own coordinates) they intersect.</summary>
    private static void DrawUnderlines(SKCanvas canvas, SKFont font, float textLeft, float y,
        string lineText, int lineStart, int lineEnd, IReadOnlyList<TextSpan> underlines)
    {
        int len = lineText.Length;
        foreach (var span in underlines)
        {
            if (span.Start + span.Length <= lineStart || span.Start >= lineEnd) continue;
            // The underline is at least one char long, so an empty span still shows.
            int from = Math.Max(0, span.Start - lineStart), to = Math.Clamp(span.Start + span.Length - lineStart, from + 1, Math.Max(from + 1, len));
            float x1 = textLeft + font.MeasureText(lineText.AsSpan(0, Math.Min(from, len)));
            float x2 = textLeft + font.MeasureText(lineText.AsSpan(0, Math.Min(to, len)));
            // An underline at the end of a row, such as one over a newline, gets a width of 0.6 of
            // the font size so it stays visible.
            if (x2 <= x1) x2 = x1 + font.Size * 0.6f;
            using var paint = new SKPaint { Color = span.Color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f };
            using var path = new SKPath();
            path.MoveTo(x1, y);
            bool up = false;
            // The wave alternates 1.6 px above and below y every 2 px and stops exactly at x2.
            for (float x = x1; x < x2; x += 2) { path.LineTo(Math.Min(x + 2, x2), y + (up ? 1.6f : -1.6f)); up = !up; }
            canvas.DrawPath(path, paint);
        }
    }
}
