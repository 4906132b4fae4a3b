/*
 * Shows read-only, syntax-coloured source text. CodeLexers.Tokenize turns a language name and code
 * into lines of CodeToken runs: it lexes by a per-language spec table, or with a small markup
 * lexer, then splits the token stream at newlines. The result is assigned to CodeView.Lines.
 * CodeView.Layout measures every line to set the view's height and records the widest line as the
 * pan limit. OnDraw paints each token in the colour ColorOf picks for its kind. Layout must run
 * before OnScroll, which limits panning by the content width Layout records.
 */
using System.ComponentModel;
using System.Text;
using SkiaSharp;

namespace Ixrito;

/// <summary>What a stretch of source code is, for colouring.</summary>
public enum CodeTokenKind
{
    Plain,
    Keyword,
    String,
    Number,
    Comment,
    /// <summary>
    /// Given to capitalized words in languages whose spec asks for it.
    /// </summary>
    Type,
    /// <summary>An object key (JSON, YAML) or a markup tag/attribute name.</summary>
    Key,
    /// <summary>
    /// A single punctuation or symbol character; SplitLines merges neighbours of this kind into one
    /// run.
    /// </summary>
    Punctuation,
}

/// <summary>One coloured stretch of a code line.</summary>
public readonly record struct CodeToken(string Text, CodeTokenKind Kind);

/// <summary>
/// Read-only source code in a monospace font, one <see cref="Lines"/> entry per line, each a run
/// of tokens coloured by kind. Long lines wrap when <see cref="Wrap"/> is on; otherwise they run
/// on and the view pans sideways (horizontal wheel, or Shift with the wheel). The view sizes its
/// own height to its lines.
/// </summary>
public class CodeView : UiElement
{
    /// <summary>
    /// Margin left and right of the text. The text area is the view's width less twice this, never
    /// under 1 px.
    /// </summary>
    private const float PadX = 12f;
    /// <summary>
    /// Margin above and below the lines, counted twice in the height Layout requests.
    /// </summary>
    private const float PadY = 8f;

    private IReadOnlyList<IReadOnlyList<CodeToken>> _lines = [];
    /// <summary>
    /// Horizontal scroll offset in pixels, kept between 0 and MaxPan and forced to 0 while Wrap is
    /// on.
    /// </summary>
    private float _pan;
    /// <summary>
    /// Width of the widest line, measured in Layout. MaxPan reads it, so it stays out of date after
    /// Lines change until the next Layout.
    /// </summary>
    private float _contentWidth;

    /// <summary>The code, one entry per line (see <see cref="CodeLexers.Tokenize"/>).</summary>
    [Description("The code, one token list per line (CodeLexers.Tokenize).")]
    public IReadOnlyList<IReadOnlyList<CodeToken>> Lines
    {
        get => _lines;
        // A null assignment becomes an empty list, so the layout and drawing loops never meet
        // null.
        set => _lines = value ?? [];
    }

    /// <summary>Wrap long lines at the view's width instead of panning.</summary>
    [Description("Wrap long lines at the view's width instead of panning sideways.")]
    public bool Wrap { get; set; }

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 12f;

    /// <summary>
    /// At the defaults, a line is 12 × 1.45 = 17.4 pixels tall.
    /// </summary>
    [Description("Line height as a multiple of the font size.")]
    public float LineSpacing { get; set; } = 1.45f;

    /// <summary>The plain text of all lines, joined with newlines.</summary>
    public string Text => string.Join("\n", _lines.Select(l => string.Concat(l.Select(t => t.Text))));

    private float LineHeight => FontSize * LineSpacing;

    /// <summary>
    /// The requested height is PadY × 2 plus rows × LineHeight: three unwrapped lines at the
    /// defaults give 16 + 3 × 17.4 = 68.2. With Wrap on, each line counts as many rows as Rows cuts
    /// it into.
    /// </summary>
    public override void Layout()
    {
        using var font = Theme.Current.Typography.MonoFont(FontSize);
        float available = Math.Max(1f, Bounds.Width - PadX * 2);
        int rows = 0;
        _contentWidth = 0f;
        foreach (var line in _lines)
        {
            // Each line is measured as one joined string, and the widest line sets the pan limit
            // even when Wrap is on.
            _contentWidth = Math.Max(_contentWidth, font.MeasureText(string.Concat(line.Select(t => t.Text))));
            rows += Wrap ? Rows(line, font, available).Count : 1;
        }
        // Empty Lines still reserve one row, so the view never collapses to its padding alone.
        rows = Math.Max(rows, 1);
        // Re-clamped because a resize or new Lines can shrink MaxPan below the current offset.
        _pan = Wrap ? 0f : Math.Clamp(_pan, 0f, MaxPan);
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, PadY * 2 + rows * LineHeight));
        base.Layout();
    }

    /// <summary>
    /// How far the content overhangs the text area: a 500 px line in a 300 px view gives 500 − 276
    /// = 224. It is zero when everything fits.
    /// </summary>
    private float MaxPan => Math.Max(0f, _contentWidth - (Bounds.Width - PadX * 2));

    /// <summary>
    /// A line cut into rows no wider than <paramref name="available"/>: each row's pieces with
    /// their x offset from the text's left edge. A token that does not fit goes on at the next row.
    /// </summary>
    private static List<List<(float X, string Text, CodeTokenKind Kind)>> Rows(IReadOnlyList<CodeToken> line, SKFont font, float available)
    {
        // Starts with one empty row, so an empty line still yields one row of height.
        var rows = new List<List<(float, string, CodeTokenKind)>> { new() };
        float x = 0f;
        foreach (var token in line)
        {
            string text = token.Text;
            while (text.Length > 0)
            {
                // BreakText gives how many leading characters fit in the width left on this row.
                int fit = (int)font.BreakText(text, available - x);
                // Nothing fits but the row already holds text, so the code moves to a fresh row
                // and retries the same text at full width.
                if (fit <= 0 && x > 0f)
                {
                    rows.Add([]);
                    x = 0f;
                    continue;
                }
                // On an empty row at least one character is placed, even when that character alone
                // is wider than the area, so the loop always advances.
                fit = Math.Max(1, fit);
                string piece = text[..fit];
                rows[^1].Add((x, piece, token.Kind));
                x += font.MeasureText(piece);
                text = text[fit..];
                // Leftover text means the row is full, so the rest of the token continues on a new
                // row. For example, with 100 px available and 60 px used, a 70 px token keeps what
                // fits in 40 px here and moves the remainder down.
                if (text.Length > 0)
                {
                    rows.Add([]);
                    x = 0f;
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// Returns false, leaving the gesture unhandled, when wrapping or when there is at most half a
    /// pixel to pan. A horizontal wheel delta takes priority; otherwise the vertical delta pans
    /// only while Shift is held.
    /// </summary>
    protected internal override bool OnScroll(float delta, float horizontalDelta, KeyModifiers modifiers)
    {
        if (Wrap || MaxPan <= 0.5f) return false;
        // Content follows the gesture, 40 px a wheel step, as the markdown tables pan.
        float step = Math.Abs(horizontalDelta) > 0.01f ? -horizontalDelta * 40f
            : (modifiers & KeyModifiers.Shift) != 0 ? -delta * 40f : 0f;
        if (step == 0f) return false;
        float before = _pan;
        _pan = Math.Clamp(_pan + step, 0f, MaxPan);
        // Reports the gesture as handled only if the offset really moved, so a wheel at either
        // edge is left unhandled.
        return Math.Abs(_pan - before) > 0.01f;
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        // The surface counts as dark when its red, green and blue channels sum below 384, an
        // average under 128.
        bool dark = theme.Color.Surface.Red + theme.Color.Surface.Green + theme.Color.Surface.Blue < 384;
        using var font = theme.Typography.MonoFont(FontSize);
        using var paint = new SKPaint { IsAntialias = true };
        float left = Bounds.Left + PadX;
        float available = Math.Max(1f, Bounds.Width - PadX * 2);
        // Centres the font's ascent-to-descent box in the line height, then drops to the baseline;
        // Skia's ascent is negative. For example, with a line of 17.4, ascent −11 and descent 3:
        // (17.4 − 14) / 2 + 11 = 12.7 below the row's top.
        float baselineOffset = (LineHeight - (font.Metrics.Descent - font.Metrics.Ascent)) / 2f - font.Metrics.Ascent;
        float y = Bounds.Top + PadY;

        canvas.Save();
        // The clip keeps panned-off or overflowing text inside the view.
        canvas.ClipRect(Bounds);
        foreach (var line in _lines)
        {
            if (Wrap)
            {
                // Rows is recomputed here with the same font and width as in Layout, so the drawn
                // rows match the requested height.
                foreach (var row in Rows(line, font, available))
                {
                    foreach (var (x, text, kind) in row)
                    {
                        paint.Color = ColorOf(kind, theme, dark);
                        canvas.DrawText(text, left + x, y + baselineOffset, SKTextAlign.Left, font, paint);
                    }
                    y += LineHeight;
                }
            }
            else
            {
                // Starting _pan to the left scrolls the whole line; each token then advances by
                // its own measured width.
                float x = left - _pan;
                foreach (var token in line)
                {
                    paint.Color = ColorOf(token.Kind, theme, dark);
                    canvas.DrawText(token.Text, x, y + baselineOffset, SKTextAlign.Left, font, paint);
                    x += font.MeasureText(token.Text);
                }
                y += LineHeight;
            }
            // Once the next line would start below the view, the remaining lines are skipped.
            if (y > Bounds.Bottom) break;
        }
        canvas.Restore();
    }

    /// <summary>The token colours: hand-picked against dark and light surfaces, as JsonView's.</summary>
    public static SKColor ColorOf(CodeTokenKind kind, ThemeData theme, bool dark) => kind switch
    {
        CodeTokenKind.Keyword => dark ? new SKColor(0x79, 0xB8, 0xFF) : new SKColor(0x0B, 0x5C, 0xC4),
        CodeTokenKind.String => dark ? new SKColor(0x92, 0xC3, 0x53) : new SKColor(0x1E, 0x7A, 0x34),
        CodeTokenKind.Number => dark ? new SKColor(0xE5, 0xC0, 0x7B) : new SKColor(0xB4, 0x5D, 0x0E),
        CodeTokenKind.Key => dark ? new SKColor(0xC5, 0x8A, 0xF9) : new SKColor(0x8A, 0x2B, 0xA6),
        CodeTokenKind.Type => dark ? new SKColor(0x4E, 0xC9, 0xB0) : new SKColor(0x16, 0x7A, 0x6E),
        CodeTokenKind.Comment => theme.Color.TextMuted,
        CodeTokenKind.Punctuation => theme.Color.TextMuted,
        _ => theme.Color.Text,
    };
}

/// <summary>
/// Splits code into coloured tokens by language (a fence's info string): C-family languages,
/// Python, shell, SQL, JSON, YAML, XML/HTML and CSS. An unknown language is plain text.
/// </summary>
public static class CodeLexers
{
    /// <summary>
    /// Describes one language to Lex: its comment markers, quote characters and keyword set, and
    /// whether capitalized words are types or $names are variables. Variants are made with 'with',
    /// which gives a new record that keeps the base's other values.
    /// </summary>
    private sealed record LanguageSpec(
        string Name,
        string[] LineComments,
        (string Open, string Close)[] BlockComments,
        char[] Quotes,
        HashSet<string> Keywords,
        bool CaseInsensitive = false,
        bool CapitalizedAreTypes = false,
        bool VariablesWithDollar = false);

    /// <summary>
    /// Splits a space-separated word list. ignoreCase makes lookups case-insensitive, which is how
    /// SQL and PowerShell keywords match in any case.
    /// </summary>
    private static HashSet<string> Words(string words, bool ignoreCase = false) =>
        new(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    private static readonly LanguageSpec CSharp = new("C#", ["//"], [("/*", "*/")], ['"', '\''],
        Words("abstract as async await base bool break byte case catch char checked class const continue decimal default delegate do double else enum event explicit extern false finally fixed float for foreach get goto if implicit in init int interface internal is lock long namespace new null object operator out override params partial private protected public readonly record ref required return sbyte sealed set short sizeof stackalloc static string struct switch this throw true try typeof uint ulong unchecked unsafe ushort using var virtual void volatile when where while with yield"),
        CapitalizedAreTypes: true);

    private static readonly LanguageSpec JavaScript = new("JavaScript", ["//"], [("/*", "*/")], ['"', '\'', '`'],
        Words("async await break case catch class const continue debugger default delete do else export extends false finally for from function if import in instanceof let new null of return static super switch this throw true try typeof undefined var void while with yield"),
        CapitalizedAreTypes: true);

    /// <summary>
    /// Keeps JavaScript's comments, backtick quotes and capitalized types, changing only the name
    /// and keywords.
    /// </summary>
    private static readonly LanguageSpec TypeScript = JavaScript with
    {
        Name = "TypeScript",
        Keywords = Words("abstract any as async await boolean break case catch class const constructor continue declare default delete do else enum export extends false finally for from function if implements import in instanceof interface keyof let namespace never new null number of private protected public readonly return static string super switch this throw true try type typeof undefined unknown var void while yield"),
    };

    private static readonly LanguageSpec CLike = new("C", ["//"], [("/*", "*/")], ['"', '\''],
        Words("auto break case char const continue default do double else enum extern float for goto if inline int long register return short signed sizeof static struct switch typedef union unsigned void volatile while bool true false nullptr class namespace template typename public private protected virtual override new delete this using"),
        CapitalizedAreTypes: true);

    private static readonly LanguageSpec Java = CLike with
    {
        Name = "Java",
        Keywords = Words("abstract assert boolean break byte case catch char class const continue default do double else enum extends final finally float for if implements import instanceof int interface long native new null package private protected public return short static super switch synchronized this throw throws transient true false try var void volatile while"),
    };

    /// <summary>
    /// Adds the backtick to CLike's quotes, so in Lex these strings may span lines.
    /// </summary>
    private static readonly LanguageSpec Go = CLike with
    {
        Name = "Go",
        Quotes = ['"', '\'', '`'],
        Keywords = Words("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var true false nil string int int64 float64 bool error byte rune"),
    };

    private static readonly LanguageSpec Rust = CLike with
    {
        Name = "Rust",
        Keywords = Words("as async await break const continue crate else enum extern false fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait true type unsafe use where while i32 i64 u8 u32 u64 usize f32 f64 bool str String"),
    };

    private static readonly LanguageSpec Python = new("Python", ["#"], [], ['"', '\''],
        Words("and as assert async await break class continue def del elif else except False finally for from global if import in is lambda None nonlocal not or pass raise return True try while with yield self"),
        CapitalizedAreTypes: true);

    private static readonly LanguageSpec Shell = new("Shell", ["#"], [], ['"', '\''],
        Words("if then else elif fi for in do done while until case esac function return exit export local echo cd set unset source"),
        VariablesWithDollar: true);

    private static readonly LanguageSpec PowerShell = new("PowerShell", ["#"], [("<#", "#>")], ['"', '\''],
        Words("if else elseif foreach for while do switch function param return begin process end try catch finally throw", ignoreCase: true),
        CaseInsensitive: true, VariablesWithDollar: true);

    private static readonly LanguageSpec Sql = new("SQL", ["--"], [("/*", "*/")], ['\'', '"'],
        Words("select from where and or not insert into values update set delete create table alter drop index view join inner left right outer full on as group by order having limit offset distinct union all case when then else end null is in like between exists primary key foreign references default with returning count sum avg min max", ignoreCase: true),
        CaseInsensitive: true);

    /// <summary>
    /// JSON has no comments; only its strings, keys, numbers, punctuation and true/false/null get
    /// colour.
    /// </summary>
    private static readonly LanguageSpec Json = new("JSON", [], [], ['"'], Words("true false null"));

    private static readonly LanguageSpec Yaml = new("YAML", ["#"], [], ['"', '\''], Words("true false null yes no on off"));

    private static readonly LanguageSpec Css = new("CSS", [], [("/*", "*/")], ['"', '\''],
        Words("important inherit initial unset none auto"));

    /// <summary>
    /// Keys are fence info strings, matched ignoring case. Entries built inline with 'with' are
    /// distinct records. jsonc keeps the name JSON but is not equal to Json, which is why Lex also
    /// tests the name. scss is not equal to Css.
    /// </summary>
    private static readonly Dictionary<string, LanguageSpec> ByName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cs"] = CSharp, ["csharp"] = CSharp, ["c#"] = CSharp,
        ["js"] = JavaScript, ["javascript"] = JavaScript, ["jsx"] = JavaScript, ["mjs"] = JavaScript,
        ["ts"] = TypeScript, ["typescript"] = TypeScript, ["tsx"] = TypeScript,
        ["c"] = CLike, ["h"] = CLike, ["cpp"] = CLike with { Name = "C++" }, ["c++"] = CLike with { Name = "C++" },
        ["java"] = Java, ["kotlin"] = Java with { Name = "Kotlin" }, ["swift"] = CLike with { Name = "Swift" },
        ["go"] = Go, ["golang"] = Go, ["rust"] = Rust, ["rs"] = Rust,
        ["py"] = Python, ["python"] = Python,
        ["sh"] = Shell, ["bash"] = Shell, ["shell"] = Shell, ["zsh"] = Shell, ["console"] = Shell,
        ["ps1"] = PowerShell, ["powershell"] = PowerShell, ["pwsh"] = PowerShell,
        ["sql"] = Sql, ["json"] = Json, ["jsonc"] = Json with { LineComments = ["//"], BlockComments = [("/*", "*/")] },
        ["yaml"] = Yaml, ["yml"] = Yaml, ["css"] = Css, ["scss"] = Css with { Name = "SCSS", LineComments = ["//"] },
    };

    /// <summary>
    /// Languages lexed by LexMarkup rather than by a spec; the value here is only the display name.
    /// </summary>
    private static readonly Dictionary<string, string> MarkupNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["xml"] = "XML", ["html"] = "HTML", ["htm"] = "HTML", ["xaml"] = "XAML", ["svg"] = "SVG", ["csproj"] = "XML",
    };

    /// <summary>
    /// Known names that Tokenize leaves as one plain token; they are listed only so DisplayName can
    /// show them.
    /// </summary>
    private static readonly Dictionary<string, string> PlainNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["text"] = "Text", ["txt"] = "Text", ["plaintext"] = "Text", ["md"] = "Markdown", ["markdown"] = "Markdown",
        ["diff"] = "Diff", ["ini"] = "INI", ["toml"] = "TOML", ["csv"] = "CSV", ["log"] = "Log",
    };

    /// <summary>How a code block's header names its language: "C#" for "cs", "Code" when none is given.</summary>
    public static string DisplayName(string? language)
    {
        string name = (language ?? "").Trim();
        if (name.Length == 0) return "Code";
        if (ByName.TryGetValue(name, out var spec)) return spec.Name;
        if (MarkupNames.TryGetValue(name, out var markup)) return markup;
        if (PlainNames.TryGetValue(name, out var plain)) return plain;
        // Anything unrecognised is shown as written after trimming, so "haskell" stays "haskell".
        return name;
    }

    /// <summary>The code's lines as coloured tokens; comments and strings may span lines.</summary>
    public static IReadOnlyList<IReadOnlyList<CodeToken>> Tokenize(string? language, string? code)
    {
        // Line breaks are unified to '\n' first, so the lexers and SplitLines deal with one
        // separator only.
        string text = (code ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        string name = (language ?? "").Trim();
        // Spec languages go through Lex and markup goes through LexMarkup. Anything else,
        // including an empty or unknown name, becomes one Plain token covering the whole text.
        List<(string Text, CodeTokenKind Kind)> tokens =
            ByName.TryGetValue(name, out var spec) ? Lex(text, spec)
            : MarkupNames.ContainsKey(name) ? LexMarkup(text)
            : [(text, CodeTokenKind.Plain)];
        return SplitLines(tokens);
    }

    /// <summary>
    /// Cuts the tokens at every '\n', so a comment or string that spans lines becomes one piece per
    /// line, each keeping its kind. The last line is always added: "" gives one empty line, and
    /// "a\n" gives two lines.
    /// </summary>
    private static List<IReadOnlyList<CodeToken>> SplitLines(List<(string Text, CodeTokenKind Kind)> tokens)
    {
        var lines = new List<IReadOnlyList<CodeToken>>();
        var current = new List<CodeToken>();
        foreach (var (text, kind) in tokens)
        {
            string[] parts = text.Split('\n');
            for (int p = 0; p < parts.Length; p++)
            {
                if (p > 0)
                {
                    lines.Add(current);
                    current = [];
                }
                // Tabs become four spaces, and pieces left empty by a break are dropped.
                string part = parts[p].Replace("\t", "    ");
                if (part.Length == 0) continue;
                // Neighbouring tokens of one kind draw as one.
                if (current.Count > 0 && current[^1].Kind == kind)
                    current[^1] = current[^1] with { Text = current[^1].Text + part };
                else
                    current.Add(new CodeToken(part, kind));
            }
        }
        lines.Add(current);
        return lines;
    }

    private static List<(string, CodeTokenKind)> Lex(string s, LanguageSpec spec)
    {
        var tokens = new List<(string, CodeTokenKind)>();
        var plain = new StringBuilder();
        // Flushes buffered plain text before adding the new token, so the output keeps source
        // order.
        void Emit(string text, CodeTokenKind kind)
        {
            if (plain.Length > 0)
            {
                tokens.Add((plain.ToString(), CodeTokenKind.Plain));
                plain.Clear();
            }
            tokens.Add((text, kind));
        }

        // Record equality fails for jsonc, whose comment arrays differ from Json's, so the name is
        // tested as well.
        bool json = spec == Json || spec.Name == "JSON";
        bool yaml = spec == Yaml;
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            string? lineComment = spec.LineComments.FirstOrDefault(m => string.CompareOrdinal(s, i, m, 0, m.Length) == 0);
            // '#' starts a comment only at the start of the text or after a character that is
            // neither a letter nor a digit, so a '#' inside a word stays code.
            if (lineComment is not null && (lineComment != "#" || i == 0 || !char.IsLetterOrDigit(s[i - 1])))
            {
                // The comment stops before the newline, which is left to the text that follows.
                int end = s.IndexOf('\n', i);
                if (end < 0) end = s.Length;
                Emit(s[i..end], CodeTokenKind.Comment);
                i = end;
                continue;
            }
            var block = spec.BlockComments.FirstOrDefault(b => string.CompareOrdinal(s, i, b.Open, 0, b.Open.Length) == 0);
            if (block.Open is not null)
            {
                // An unclosed block comment runs to the end of the text.
                int end = s.IndexOf(block.Close, i + block.Open.Length, StringComparison.Ordinal);
                end = end < 0 ? s.Length : end + block.Close.Length;
                Emit(s[i..end], CodeTokenKind.Comment);
                i = end;
                continue;
            }
            if (spec.Quotes.Contains(c))
            {
                // Python's triple quotes run to their own close.
                bool triple = spec == Python && i + 2 < s.Length && s[i + 1] == c && s[i + 2] == c;
                // A triple quote searches for the same three characters; when they are missing,
                // the string runs to the end of the text.
                int end = triple ? s.IndexOf(new string(c, 3), i + 3, StringComparison.Ordinal) : -1;
                if (triple)
                {
                    end = end < 0 ? s.Length : end + 3;
                }
                else
                {
                    // A backslash skips the next character, so \" does not close the string. The
                    // scan stops at the closing quote, at a newline for quotes other than the
                    // backtick, or at the end of the text. The +1 below takes in the closing
                    // character, and Math.Min caps the end at the text length.
                    end = i + 1;
                    // A backtick string may span lines; other quotes end at the line.
                    while (end < s.Length && s[end] != c && (c == '`' || s[end] != '\n'))
                        end += s[end] == '\\' && end + 1 < s.Length ? 2 : 1;
                    end = Math.Min(s.Length, end + 1);
                }
                string literal = s[i..end];
                // A JSON or YAML string followed by a colon is a key.
                int after = end;
                while (after < s.Length && s[after] is ' ' or '\t') after++;
                // In JSON or YAML, a string followed by optional spaces or tabs and then a colon
                // is a key: in "name": 1 the "name" is a Key.
                bool key = (json || yaml) && after < s.Length && s[after] == ':';
                Emit(literal, key ? CodeTokenKind.Key : CodeTokenKind.String);
                i = end;
                continue;
            }
            // A digit starts a number only when it does not follow a letter, digit or underscore.
            // The number then takes letters, digits, dots and underscores, so 0x1F, 1_000 and 3.5f
            // are each a single token.
            if (char.IsAsciiDigit(c) && (i == 0 || !IsWordChar(s[i - 1])))
            {
                int end = i + 1;
                while (end < s.Length && (char.IsAsciiLetterOrDigit(s[end]) || s[end] is '.' or '_')) end++;
                Emit(s[i..end], CodeTokenKind.Number);
                i = end;
                continue;
            }
            // In specs with VariablesWithDollar, $name and ${...} become Key tokens; an unclosed
            // brace runs to the end of the text.
            if (spec.VariablesWithDollar && c == '$' && i + 1 < s.Length && (IsWordChar(s[i + 1]) || s[i + 1] == '{'))
            {
                int end = i + 1;
                if (s[end] == '{')
                {
                    int close = s.IndexOf('}', end);
                    end = close < 0 ? s.Length : close + 1;
                }
                else
                {
                    while (end < s.Length && IsWordChar(s[end])) end++;
                }
                Emit(s[i..end], CodeTokenKind.Key);
                i = end;
                continue;
            }
            // Words start with a letter, '_' or '@' and continue with letters, digits and '_'.
            if (IsWordStart(c))
            {
                int end = i + 1;
                while (end < s.Length && IsWordChar(s[end])) end++;
                string word = s[i..end];
                int after = end;
                while (after < s.Length && s[after] is ' ' or '\t') after++;
                // A YAML word is a key only when a colon follows and just indentation or list
                // dashes precede it on its line. Otherwise keywords are tried, then types. A type
                // needs a capital first letter and at least one lower-case letter, so Foo is a
                // type while FOO stays plain.
                if (yaml && after < s.Length && s[after] == ':' && LineStartsWith(s, i, word))
                    Emit(word, CodeTokenKind.Key);
                else if (spec.Keywords.Contains(word))
                    Emit(word, CodeTokenKind.Keyword);
                else if (spec.CapitalizedAreTypes && char.IsUpper(word[0]) && word.Any(char.IsLower))
                    Emit(word, CodeTokenKind.Type);
                else
                    plain.Append(word);
                i = end;
                continue;
            }
            // CSS colours such as #fff are coloured as numbers; only the spec equal to Css takes
            // this path.
            if (spec == Css && c == '#' && i + 1 < s.Length && char.IsAsciiHexDigit(s[i + 1]))
            {
                int end = i + 1;
                while (end < s.Length && char.IsAsciiHexDigit(s[end])) end++;
                Emit(s[i..end], CodeTokenKind.Number);
                i = end;
                continue;
            }
            // Each punctuation or symbol character becomes its own token; whitespace and any other
            // character go to the plain buffer.
            if (char.IsPunctuation(c) || char.IsSymbol(c))
            {
                Emit(c.ToString(), CodeTokenKind.Punctuation);
                i++;
                continue;
            }
            plain.Append(c);
            i++;
        }
        // Flushes the plain text that trails the last token.
        if (plain.Length > 0) tokens.Add((plain.ToString(), CodeTokenKind.Plain));
        return tokens;
    }

    /// <summary>Whether only indentation (and YAML list dashes) stands between the line start and the word.</summary>
    private static bool LineStartsWith(string s, int i, string word)
    {
        // Walks back over spaces, tabs and dashes: for "  - name:" it reaches the newline or the
        // start of the text and returns true.
        int k = i - 1;
        while (k >= 0 && s[k] is ' ' or '\t' or '-') k--;
        return k < 0 || s[k] == '\n';
    }

    /// <summary>
    /// Splits markup into comments, tags that run to the next '&gt;', and the text between tags. An
    /// unclosed comment or tag runs to the end of the text.
    /// </summary>
    private static List<(string, CodeTokenKind)> LexMarkup(string s)
    {
        var tokens = new List<(string, CodeTokenKind)>();
        int i = 0;
        while (i < s.Length)
        {
            if (string.CompareOrdinal(s, i, "<!--", 0, 4) == 0)
            {
                int end = s.IndexOf("-->", i + 4, StringComparison.Ordinal);
                end = end < 0 ? s.Length : end + 3;
                tokens.Add((s[i..end], CodeTokenKind.Comment));
                i = end;
                continue;
            }
            if (s[i] == '<')
            {
                int end = s.IndexOf('>', i);
                end = end < 0 ? s.Length : end + 1;
                LexTag(s[i..end], tokens);
                i = end;
                continue;
            }
            int next = s.IndexOf('<', i);
            if (next < 0) next = s.Length;
            tokens.Add((s[i..next], CodeTokenKind.Plain));
            i = next;
        }
        return tokens;
    }

    /// <summary>A tag: its name as a keyword, attribute names as keys, values as strings.</summary>
    private static void LexTag(string tag, List<(string, CodeTokenKind)> tokens)
    {
        int i = 0;
        // The first word is the tag name, and every later word, including unquoted attribute
        // values, counts as a Key. In <a href="x">, 'a' is a Keyword, href a Key and "x" a String,
        // while <, = and > are Punctuation.
        bool nameDone = false;
        while (i < tag.Length)
        {
            char c = tag[i];
            if (c is '"' or '\'')
            {
                // An unclosed quote runs to the end of the tag.
                int end = tag.IndexOf(c, i + 1);
                end = end < 0 ? tag.Length : end + 1;
                tokens.Add((tag[i..end], CodeTokenKind.String));
                i = end;
                continue;
            }
            // Tag words may also contain '-', ':' and '.', so names like xml:lang and data-id stay
            // whole.
            if (IsWordStart(c))
            {
                int end = i + 1;
                while (end < tag.Length && (IsWordChar(tag[end]) || tag[end] is '-' or ':' or '.')) end++;
                tokens.Add((tag[i..end], nameDone ? CodeTokenKind.Key : CodeTokenKind.Keyword));
                nameDone = true;
                i = end;
                continue;
            }
            tokens.Add((c.ToString(), char.IsWhiteSpace(c) ? CodeTokenKind.Plain : CodeTokenKind.Punctuation));
            i++;
        }
    }

    /// <summary>
    /// '@' may start a word but not continue one, since IsWordChar leaves it out.
    /// </summary>
    private static bool IsWordStart(char c) => char.IsLetter(c) || c == '_' || c == '@';

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
