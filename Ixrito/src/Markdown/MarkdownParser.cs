using System.Globalization;
using System.Text;

namespace Ixrito.Markdown;

/// <summary>
/// Parses markdown into blocks (<see cref="MdHeading"/>, <see cref="MdParagraph"/>,
/// <see cref="MdCodeBlock"/>, <see cref="MdBlockquote"/>, <see cref="MdList"/>,
/// <see cref="MdTable"/>, <see cref="MdThematicBreak"/>) whose text is styled runs.
/// </summary>
/// <remarks>
/// CommonMark's block structure with GitHub's pipe tables, strikethrough and bare-URL links.
/// Inline: code spans, emphasis (<c>*</c>/<c>_</c>), strong, <c>~~strike~~</c>, links
/// <c>[text](url)</c>, <c>&lt;url&gt;</c> and bare <c>http(s)://</c> links, backslash escapes and
/// hard breaks. Images read as their alt text. An unclosed fence runs to the end of the text, so
/// a streaming message shows its code as it arrives. Nothing is ever rejected: text that is no
/// construct reads as literal text.
/// </remarks>
public static class MarkdownParser
{
    private const int TabStop = 4;

    /// <summary>
    /// Line endings are normalised to \n first, so CRLF and lone CR split the same way. A null or
    /// empty input yields one blank line and so no blocks.
    /// </summary>
    public static MdDocument Parse(string? markdown)
    {
        string text = (markdown ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        // Tabs are expanded before any indent is measured, since every indent check counts spaces
        // only.
        var lines = text.Split('\n').Select(ExpandLeadingTabs).ToList();
        return new MdDocument(ParseBlocks(lines));
    }

    // ---- Blocks ---------------------------------------------------------------------------

    private static List<MdBlock> ParseBlocks(IReadOnlyList<string> lines)
    {
        var blocks = new List<MdBlock>();
        int i = 0;
        while (i < lines.Count)
        {
            string line = lines[i];
            if (IsBlank(line))
            {
                i++;
                continue;
            }
            int indent = Indent(line);
            string rest = line[indent..];

            // Four or more spaces of indent makes code before any other construct is considered.
            // Inside a paragraph such lines are continuation text instead; that case is handled in
            // Paragraph.
            if (indent >= 4)
            {
                blocks.Add(IndentedCode(lines, ref i));
                continue;
            }
            if (IsFenceOpen(rest, out char fenceChar, out int fenceLength, out string info))
            {
                blocks.Add(FencedCode(lines, ref i, indent, fenceChar, fenceLength, info));
                continue;
            }
            if (IsAtxHeading(rest, out int level, out string headingText))
            {
                blocks.Add(new MdHeading(line, level, ParseInlines(headingText)));
                i++;
                continue;
            }
            // Checked before lists so that "* * *" and "- - -" read as breaks, not as list items.
            if (IsThematicBreak(rest))
            {
                blocks.Add(new MdThematicBreak(line));
                i++;
                continue;
            }
            if (rest.StartsWith('>'))
            {
                blocks.Add(Blockquote(lines, ref i));
                continue;
            }
            // The list test takes the whole line because the marker's content indent counts from
            // column zero.
            if (IsListMarker(line, out _))
            {
                blocks.Add(List(lines, ref i));
                continue;
            }
            // A table needs the following line too, so it is tested after every single-line
            // construct.
            if (IsTableStart(lines, i))
            {
                blocks.Add(Table(lines, ref i));
                continue;
            }
            blocks.Add(Paragraph(lines, ref i));
        }
        return blocks;
    }

    private static MdBlock IndentedCode(IReadOnlyList<string> lines, ref int i)
    {
        int start = i;
        int end = i;
        // Blank lines stay inside the block while more indented code follows them.
        while (i < lines.Count && (Indent(lines[i]) >= 4 || IsBlank(lines[i])))
        {
            if (!IsBlank(lines[i])) end = i + 1;
            i++;
        }
        // Rewinding to the last code line leaves any trailing blank lines for the outer loop to
        // skip.
        i = end;
        var body = new List<string>();
        for (int k = start; k < end; k++)
            body.Add(lines[k].Length >= 4 ? lines[k][4..] : "");
        return new MdCodeBlock(Join(lines, start, end), "", string.Join("\n", body));
    }

    private static MdBlock FencedCode(IReadOnlyList<string> lines, ref int i, int indent, char fenceChar,
        int fenceLength, string info)
    {
        int start = i;
        i++;
        var body = new List<string>();
        bool closed = false;
        while (i < lines.Count)
        {
            string line = lines[i];
            int lineIndent = Indent(line);
            // A closing fence, like an opening one, may be indented at most three spaces.
            if (lineIndent < 4 && IsFenceClose(line[lineIndent..], fenceChar, fenceLength))
            {
                closed = true;
                i++;
                break;
            }
            // Content lines lose up to the opening fence's own indent.
            int strip = Math.Min(indent, lineIndent);
            body.Add(line[strip..]);
            i++;
        }
        // An unclosed fence runs to the end; a streaming text's trailing empty line is not code.
        if (!closed && body.Count > 0 && body[^1].Length == 0) body.RemoveAt(body.Count - 1);
        // Only the first word of the info string is the language: "csharp title" gives "csharp",
        // and an empty info gives "".
        string language = info.Trim().Split(' ', 2)[0];
        return new MdCodeBlock(Join(lines, start, i), language, string.Join("\n", body));
    }

    private static MdBlock Blockquote(IReadOnlyList<string> lines, ref int i)
    {
        int start = i;
        var inner = new List<string>();
        bool lastWasText = false;
        while (i < lines.Count)
        {
            string line = lines[i];
            int indent = Indent(line);
            string rest = line[indent..];
            if (indent < 4 && rest.StartsWith('>'))
            {
                // Only one space after the '>' is removed, so deeper indentation inside the quote
                // is kept for its own blocks.
                string content = rest[1..];
                if (content.StartsWith(' ')) content = content[1..];
                inner.Add(content);
                // Lazy continuation is allowed only after a quoted text line. A blank line or a
                // line that starts a block rules it out.
                lastWasText = !IsBlank(content) && !StartsBlock(inner, inner.Count - 1, content);
                i++;
                continue;
            }
            // A lazy continuation line carries on the quote's paragraph.
            if (lastWasText && !IsBlank(line) && !StartsBlock(lines, i, line))
            {
                inner.Add(line.TrimStart(' '));
                i++;
                continue;
            }
            break;
        }
        return new MdBlockquote(Join(lines, start, i), ParseBlocks(inner));
    }

    private readonly record struct ListMarker(bool Ordered, char Delimiter, int Number, int ContentIndent, bool EmptyContent);

    private static bool IsListMarker(string line, out ListMarker marker)
    {
        marker = default;
        int indent = Indent(line);
        if (indent >= 4) return false;
        int p = indent;
        bool ordered;
        char delimiter;
        int number = 1;
        if (p < line.Length && line[p] is '-' or '*' or '+')
        {
            ordered = false;
            delimiter = line[p];
            p++;
        }
        else
        {
            int digits = 0;
            while (p + digits < line.Length && char.IsAsciiDigit(line[p + digits]) && digits < 9) digits++;
            // Digits are capped at nine so int.Parse cannot overflow, since 999999999 is below
            // int.MaxValue. A tenth digit then fails the delimiter test.
            if (digits == 0 || p + digits >= line.Length || line[p + digits] is not ('.' or ')')) return false;
            number = int.Parse(line.AsSpan(p, digits), CultureInfo.InvariantCulture);
            ordered = true;
            delimiter = line[p + digits];
            p += digits + 1;
        }
        // The marker must be followed by a space or end the line.
        if (p < line.Length && line[p] != ' ') return false;
        int spaces = 0;
        while (p + spaces < line.Length && line[p + spaces] == ' ') spaces++;
        bool empty = p + spaces >= line.Length;
        // Content further than four spaces out is indented code inside the item: it sits one
        // space after the marker.
        if (empty || spaces > 4) spaces = 1;
        marker = new ListMarker(ordered, delimiter, number, p + spaces, empty);
        return true;
    }

    private static bool SameListKind(ListMarker a, ListMarker b) => a.Ordered == b.Ordered && a.Delimiter == b.Delimiter;

    private static MdBlock List(IReadOnlyList<string> lines, ref int i)
    {
        int start = i;
        IsListMarker(lines[i], out var first);
        var items = new List<MdListItem>();
        var current = new List<string>();
        int contentIndent = first.ContentIndent;
        current.Add(first.EmptyContent ? "" : SafeSlice(lines[i], contentIndent));
        i++;
        bool lastWasText = !first.EmptyContent;
        while (i < lines.Count)
        {
            string line = lines[i];
            if (IsBlank(line))
            {
                // A blank line keeps the list open only when the list goes on after it.
                int next = i + 1;
                while (next < lines.Count && IsBlank(lines[next])) next++;
                if (next >= lines.Count) break;
                // After blank lines the list goes on only if the next line is indented to the
                // item's content, or is a same-kind marker sitting less indented than that
                // content.
                bool continues = Indent(lines[next]) >= contentIndent
                    || (IsListMarker(lines[next], out var after) && SameListKind(first, after)
                        && Indent(lines[next]) < contentIndent);
                if (!continues) break;
                current.Add("");
                lastWasText = false;
                i++;
                continue;
            }
            int indent = Indent(line);
            if (indent >= contentIndent)
            {
                // Indentation beyond the content column stays on the line for the item's nested
                // blocks.
                current.Add(line[contentIndent..]);
                lastWasText = true;
                i++;
                continue;
            }
            // A line like "- - -" is both a marker and a break; here the break wins and ends the
            // list.
            if (IsListMarker(line, out var marker) && !IsThematicBreak(line[indent..]))
            {
                // A different bullet or delimiter ends this list, so "-" items followed by "*"
                // items make two lists.
                if (!SameListKind(first, marker)) break;
                items.Add(new MdListItem(ParseBlocks(current)));
                current = [marker.EmptyContent ? "" : SafeSlice(line, marker.ContentIndent)];
                contentIndent = marker.ContentIndent;
                lastWasText = !marker.EmptyContent;
                i++;
                continue;
            }
            // A lazy continuation line carries on the item's paragraph.
            if (lastWasText && !StartsBlock(lines, i, line))
            {
                current.Add(line.TrimStart(' '));
                i++;
                continue;
            }
            break;
        }
        items.Add(new MdListItem(ParseBlocks(current)));
        // Trailing blank lines belong to whatever follows the list.
        int end = i;
        while (end > start && IsBlank(lines[end - 1])) end--;
        // An unordered list always reports 1 as its start.
        return new MdList(Join(lines, start, end), first.Ordered, first.Ordered ? first.Number : 1, items);
    }

    private static bool IsTableStart(IReadOnlyList<string> lines, int i)
    {
        // A first line without a pipe is rejected before any splitting.
        if (i + 1 >= lines.Count || !lines[i].Contains('|')) return false;
        if (Indent(lines[i]) >= 4 || Indent(lines[i + 1]) >= 4) return false;
        var header = SplitRow(lines[i]);
        var delimiter = SplitRow(lines[i + 1]);
        // Header and delimiter rows must split into the same number of cells, and every delimiter
        // cell must be dashes with optional colons.
        return header.Count > 0 && header.Count == delimiter.Count && delimiter.All(IsDelimiterCell);
    }

    private static bool IsDelimiterCell(string cell)
    {
        string c = cell.Trim();
        if (c.StartsWith(':')) c = c[1..];
        if (c.EndsWith(':')) c = c[..^1];
        return c.Length > 0 && c.All(ch => ch == '-');
    }

    private static MdBlock Table(IReadOnlyList<string> lines, ref int i)
    {
        int start = i;
        var header = SplitRow(lines[i]);
        // Worked: ":--" gives left, "--:" right, ":-:" centre and "---" left.
        var alignments = SplitRow(lines[i + 1]).Select(cell =>
        {
            string c = cell.Trim();
            bool left = c.StartsWith(':'), right = c.EndsWith(':');
            return left && right ? MdAlign.Center : right ? MdAlign.Right : MdAlign.Left;
        }).ToList();
        i += 2;
        var rows = new List<IReadOnlyList<IReadOnlyList<RichTextRun>>>();
        while (i < lines.Count && !IsBlank(lines[i]) && !StartsBlock(lines, i, lines[i]))
        {
            var cells = SplitRow(lines[i]);
            var row = new List<IReadOnlyList<RichTextRun>>();
            // Each body row is padded with empty cells, or cut, to the header's column count.
            for (int c = 0; c < header.Count; c++)
                row.Add(ParseInlines(c < cells.Count ? cells[c].Trim() : ""));
            rows.Add(row);
            i++;
        }
        return new MdTable(Join(lines, start, i),
            header.Select(h => (IReadOnlyList<RichTextRun>)ParseInlines(h.Trim())).ToList(), alignments, rows);
    }

    /// <summary>A pipe row's cells: the outer pipes dropped, split at every pipe not escaped or in code.</summary>
    private static List<string> SplitRow(string line)
    {
        string row = line.Trim();
        if (row.StartsWith('|')) row = row[1..];
        // A trailing escaped pipe is kept so the loop below turns it into a literal pipe in the
        // last cell.
        if (row.EndsWith('|') && !row.EndsWith("\\|")) row = row[..^1];
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool inCode = false;
        for (int k = 0; k < row.Length; k++)
        {
            char c = row[k];
            // An escaped pipe becomes a literal pipe even inside a code span, and never splits a
            // cell.
            if (c == '\\' && k + 1 < row.Length && row[k + 1] == '|')
            {
                cell.Append('|');
                k++;
                continue;
            }
            // Each backtick toggles the code state, and pipes inside code split nothing.
            if (c == '`') inCode = !inCode;
            if (c == '|' && !inCode)
            {
                cells.Add(cell.ToString());
                cell.Clear();
                continue;
            }
            cell.Append(c);
        }
        cells.Add(cell.ToString());
        return cells;
    }

    private static MdBlock Paragraph(IReadOnlyList<string> lines, ref int i)
    {
        int start = i;
        var text = new List<string> { lines[i].TrimStart(' ') };
        i++;
        while (i < lines.Count && !IsBlank(lines[i]))
        {
            string line = lines[i];
            int indent = Indent(line);
            string rest = line[indent..];
            // A setext underline turns the paragraph into a heading.
            if (indent < 4 && rest.TrimEnd().Length > 0 && rest.TrimEnd().All(c => c == '='))
            {
                i++;
                return new MdHeading(Join(lines, start, i), 1, ParseInlines(string.Join("\n", text).TrimEnd()));
            }
            if (indent < 4 && rest.TrimEnd().Length > 0 && rest.TrimEnd().All(c => c == '-'))
            {
                i++;
                return new MdHeading(Join(lines, start, i), 2, ParseInlines(string.Join("\n", text).TrimEnd()));
            }
            if (InterruptsParagraph(lines, i, line)) break;
            // Lines indented four or more stay as paragraph text with their leading spaces
            // trimmed, since indented code cannot interrupt a paragraph.
            text.Add(indent < 4 ? rest : line.TrimStart(' '));
            i++;
        }
        return new MdParagraph(Join(lines, start, i), ParseInlines(string.Join("\n", text).TrimEnd()));
    }

    /// <summary>Whether the line begins a block other than a paragraph (used to end lazy continuations).</summary>
    private static bool StartsBlock(IReadOnlyList<string> lines, int i, string line)
    {
        int indent = Indent(line);
        if (indent >= 4) return false;
        string rest = line[indent..];
        return IsFenceOpen(rest, out _, out _, out _) || IsAtxHeading(rest, out _, out _)
            || IsThematicBreak(rest) || rest.StartsWith('>') || IsListMarker(line, out _)
            || IsTableStart(lines, i);
    }

    /// <summary>What may cut a paragraph short: an ordered list only when it starts at 1, and no empty item.</summary>
    private static bool InterruptsParagraph(IReadOnlyList<string> lines, int i, string line)
    {
        int indent = Indent(line);
        if (indent >= 4) return false;
        string rest = line[indent..];
        if (IsListMarker(line, out var marker))
            return !marker.EmptyContent && (!marker.Ordered || marker.Number == 1);
        return IsFenceOpen(rest, out _, out _, out _) || IsAtxHeading(rest, out _, out _)
            || IsThematicBreak(rest) || rest.StartsWith('>') || IsTableStart(lines, i);
    }

    private static bool IsFenceOpen(string rest, out char fenceChar, out int length, out string info)
    {
        fenceChar = '\0';
        length = 0;
        info = "";
        if (rest.Length < 3 || rest[0] is not ('`' or '~')) return false;
        char c = rest[0];
        int n = 0;
        while (n < rest.Length && rest[n] == c) n++;
        if (n < 3) return false;
        string tail = rest[n..];
        // A backtick fence's info string may not hold a backtick (that would be inline code).
        if (c == '`' && tail.Contains('`')) return false;
        fenceChar = c;
        length = n;
        info = tail.Trim();
        return true;
    }

    private static bool IsFenceClose(string rest, char fenceChar, int length)
    {
        int n = 0;
        while (n < rest.Length && rest[n] == fenceChar) n++;
        // The closer must be at least as long as the opener and be followed only by whitespace, so
        // "````" closes "```" but not the reverse.
        return n >= length && IsBlank(rest[n..]);
    }

    private static bool IsAtxHeading(string rest, out int level, out string text)
    {
        level = 0;
        text = "";
        int n = 0;
        while (n < rest.Length && rest[n] == '#') n++;
        if (n is 0 or > 6) return false;
        if (n < rest.Length && rest[n] != ' ') return false;
        string content = rest[n..].Trim();
        // An optional closing run of #s, set off by a space, is not part of the text.
        int close = content.Length;
        while (close > 0 && content[close - 1] == '#') close--;
        if (close == 0) content = "";
        else if (close < content.Length && content[close - 1] == ' ') content = content[..close].TrimEnd();
        level = n;
        text = content;
        return true;
    }

    private static bool IsThematicBreak(string rest)
    {
        // Spaces are removed before the test, so "- - -" and "***" qualify but "-*-" does not.
        string compact = rest.Replace(" ", "").TrimEnd();
        return compact.Length >= 3 && compact[0] is '-' or '*' or '_' && compact.All(c => c == compact[0]);
    }

    private static bool IsBlank(string line) => line.AsSpan().Trim().IsEmpty;

    private static int Indent(string line)
    {
        int n = 0;
        while (n < line.Length && line[n] == ' ') n++;
        return n;
    }

    private static string SafeSlice(string line, int from) => from >= line.Length ? "" : line[from..];

    private static string Join(IReadOnlyList<string> lines, int start, int end) =>
        string.Join("\n", Enumerable.Range(start, Math.Max(0, end - start)).Select(k => lines[k]));

    /// <summary>Tabs in a line's leading whitespace become spaces to the next multiple of four.</summary>
    private static string ExpandLeadingTabs(string line)
    {
        // Only lines that begin with a tab or hold a space-tab pair are rebuilt; others are
        // returned unchanged.
        if (!line.StartsWith('\t') && !line.Contains(" \t")) return line;
        var sb = new StringBuilder();
        int k = 0;
        for (; k < line.Length && line[k] is ' ' or '\t'; k++)
        {
            // Worked: "\tx" becomes four spaces then x. "  \tx" also becomes four spaces then x,
            // as the tab fills to column 4.
            if (line[k] == '\t') sb.Append(' ', TabStop - sb.Length % TabStop);
            else sb.Append(' ');
        }
        return sb.Append(line, k, line.Length - k).ToString();
    }

    // ---- Inlines --------------------------------------------------------------------------

    /// <summary>The styled runs of one block's text; adjacent runs of one style are merged.</summary>
    public static IReadOnlyList<RichTextRun> ParseInlines(string text)
    {
        var runs = new List<RichTextRun>();
        ParseInto(text, RichTextStyle.None, null, runs);
        var merged = new List<RichTextRun>();
        foreach (var run in runs)
        {
            if (run.Text.Length == 0) continue;
            // Runs merge only when both style and link target match, so two adjacent links to
            // different targets stay separate.
            if (merged.Count > 0 && merged[^1].Style == run.Style && merged[^1].LinkUrl == run.LinkUrl)
                merged[^1] = merged[^1] with { Text = merged[^1].Text + run.Text };
            else
                merged.Add(run);
        }
        return merged;
    }

    private static void ParseInto(string s, RichTextStyle style, string? link, List<RichTextRun> runs)
    {
        var sb = new StringBuilder();
        void Flush()
        {
            if (sb.Length == 0) return;
            runs.Add(new RichTextRun(sb.ToString(), style, link));
            sb.Clear();
        }

        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length)
            {
                // A backslash before a line break is a hard break, and the next line's leading
                // spaces are dropped.
                if (s[i + 1] == '\n')
                {
                    sb.Append('\n');
                    i = SkipSpaces(s, i + 2);
                    continue;
                }
                // Only ASCII punctuation can be escaped. Before a letter, digit, whitespace or
                // non-ASCII character the backslash stays literal.
                if (char.IsAsciiLetterOrDigit(s[i + 1]) || char.IsWhiteSpace(s[i + 1]) || s[i + 1] > '~')
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                sb.Append(s[i + 1]);
                i += 2;
                continue;
            }
            if (c == '\n')
            {
                // Two or more trailing spaces make a hard break; otherwise the line break is a space.
                int spaces = 0;
                while (sb.Length > 0 && sb[^1] == ' ')
                {
                    sb.Length--;
                    spaces++;
                }
                sb.Append(spaces >= 2 ? '\n' : ' ');
                // The next line's leading spaces are dropped whether or not the break was hard.
                i = SkipSpaces(s, i + 1);
                continue;
            }
            if (c == '`')
            {
                int n = RunLength(s, i, '`');
                int close = FindBacktickRun(s, i + n, n);
                // With no closing run of the same length, the backticks are literal and parsing
                // continues after them.
                if (close < 0)
                {
                    sb.Append('`', n);
                    i += n;
                    continue;
                }
                string code = s[(i + n)..close].Replace('\n', ' ');
                // Worked: "`` `x` ``" gives "`x`". Newlines become spaces, and one space is
                // stripped from each end only when both ends have one and the code is not all
                // spaces.
                if (code.Length >= 2 && code[0] == ' ' && code[^1] == ' ' && code.Trim().Length > 0)
                    code = code[1..^1];
                Flush();
                // A code run keeps the surrounding style and link, and its content is not parsed
                // further.
                runs.Add(new RichTextRun(code, style | RichTextStyle.Code, link));
                i = close + n;
                continue;
            }
            // The image's destination is discarded; only its alt text is parsed.
            if (c == '!' && i + 1 < s.Length && s[i + 1] == '[' && TryLink(s, i + 1, out string alt, out _, out int imageEnd))
            {
                // An image reads as its alt text.
                Flush();
                ParseInto(alt, style, link, runs);
                i = imageEnd;
                continue;
            }
            // Links do not nest: inside a link's label, further brackets, autolinks and bare URLs
            // stay plain text.
            if (c == '[' && link is null && TryLink(s, i, out string label, out string url, out int linkEnd))
            {
                Flush();
                ParseInto(label, style | RichTextStyle.Link, url, runs);
                i = linkEnd;
                continue;
            }
            if (c == '<' && link is null && TryAutolink(s, i, out string auto, out int autoEnd))
            {
                Flush();
                // An autolink with an @ and no colon is read as an e-mail address and gets a
                // mailto: target. The shown text stays as written.
                string target = auto.Contains('@') && !auto.Contains(':') ? "mailto:" + auto : auto;
                runs.Add(new RichTextRun(auto, style | RichTextStyle.Link, target));
                i = autoEnd;
                continue;
            }
            if (link is null && (c == 'h' || c == 'H') && (i == 0 || char.IsWhiteSpace(s[i - 1]) || s[i - 1] is '(' or '*' or '_' or '~')
                && TryBareUrl(s, i, out string bare))
            {
                Flush();
                runs.Add(new RichTextRun(bare, style | RichTextStyle.Link, bare));
                i += bare.Length;
                continue;
            }
            if (c is '*' or '_' or '~')
            {
                int n = RunLength(s, i, c);
                if (TryEmphasis(s, i, c, n, out int used, out int innerEnd, out RichTextStyle add))
                {
                    Flush();
                    // Delimiters the match did not use stay literal before the styled text.
                    if (n > used) sb.Append(c, n - used);
                    Flush();
                    // The inner text is parsed again so emphasis can nest and carry code and
                    // links.
                    ParseInto(s[(i + n)..innerEnd], style | add, link, runs);
                    // Parsing resumes after the closer's used delimiters.
                    i = innerEnd + used;
                    continue;
                }
                sb.Append(c, n);
                i += n;
                continue;
            }
            sb.Append(c);
            i++;
        }
        Flush();
    }

    private static int SkipSpaces(string s, int i)
    {
        while (i < s.Length && s[i] == ' ') i++;
        return i;
    }

    private static int RunLength(string s, int i, char c)
    {
        int n = 0;
        while (i + n < s.Length && s[i + n] == c) n++;
        return n;
    }

    /// <summary>The start of the next backtick run of exactly <paramref name="n"/>, or -1.</summary>
    private static int FindBacktickRun(string s, int from, int n)
    {
        int j = from;
        while (j < s.Length)
        {
            if (s[j] != '`')
            {
                j++;
                continue;
            }
            int m = RunLength(s, j, '`');
            if (m == n) return j;
            j += m;
        }
        return -1;
    }

    /// <summary>
    /// An emphasis run at <paramref name="i"/> of <paramref name="n"/> delimiters: the longest
    /// usable opener (three is strong emphasis, two strong, one emphasis; <c>~~</c> strikes) whose
    /// closer follows. <paramref name="innerEnd"/> is where the closer starts.
    /// </summary>
    private static bool TryEmphasis(string s, int i, char c, int n, out int used, out int innerEnd, out RichTextStyle add)
    {
        used = 0;
        innerEnd = -1;
        add = RichTextStyle.None;
        int after = i + n;
        // An opener must be followed by text, and an underscore may not open inside a word.
        if (after >= s.Length || char.IsWhiteSpace(s[after])) return false;
        if (c == '_' && i > 0 && char.IsLetterOrDigit(s[i - 1])) return false;
        if (c == '~')
        {
            // Only a run of exactly two tildes strikes through; one or three stay literal.
            if (n != 2) return false;
            int close = FindCloser(s, after, c, 2);
            if (close < 0) return false;
            used = 2;
            innerEnd = close;
            add = RichTextStyle.Strikethrough;
            return true;
        }
        // Opener lengths are tried longest first, capped at three. The first length with any
        // closer decides, and an empty inner text rejects the emphasis rather than trying a
        // shorter length.
        for (int k = Math.Min(n, 3); k >= 1; k--)
        {
            int close = FindCloser(s, after, c, k);
            if (close < 0) continue;
            used = k;
            innerEnd = close;
            add = k switch
            {
                3 => RichTextStyle.Bold | RichTextStyle.Italic,
                2 => RichTextStyle.Bold,
                _ => RichTextStyle.Italic,
            };
            // The opener's extra delimiters are literal; the inner text starts after all of them.
            return innerEnd > after;
        }
        return false;
    }

    /// <summary>The start of a closing run of <paramref name="k"/> delimiters after <paramref name="from"/>, or -1.</summary>
    private static int FindCloser(string s, int from, char c, int k)
    {
        int j = from;
        while (j < s.Length)
        {
            char ch = s[j];
            if (ch == '\\')
            {
                // A backslash skips the character it escapes, so "\*" never closes.
                j += 2;
                continue;
            }
            if (ch == '`')
            {
                int m = RunLength(s, j, '`');
                int close = FindBacktickRun(s, j + m, m);
                // Code spans are skipped whole, so delimiters inside them never close. An unclosed
                // backtick run is simply stepped over.
                j = close < 0 ? j + m : close + m;
                continue;
            }
            if (ch != c)
            {
                j++;
                continue;
            }
            int run = RunLength(s, j, c);
            // A run of three or more can close any length; otherwise the run must match exactly,
            // so "*a**" has no italic closer.
            bool fits = k == 3 ? run >= 3 : run == k || run >= 3;
            bool rightFlanking = !char.IsWhiteSpace(s[j - 1]);
            // An underscore closer must end a word, so in "_a_b" the second underscore closes
            // nothing.
            bool wordEnd = c != '_' || j + run >= s.Length || !char.IsLetterOrDigit(s[j + run]);
            // The j > from test keeps a closer from starting at the very first character after the
            // opener.
            if (fits && rightFlanking && wordEnd && j > from)
                // From a longer run the closer is its last k delimiters.
                return j + run - k;
            j += run;
        }
        return -1;
    }

    private static bool TryLink(string s, int open, out string label, out string url, out int end)
    {
        label = url = "";
        end = -1;
        int depth = 0;
        int close = -1;
        // Brackets are matched by depth, so "[a [b] c](u)" has the label "a [b] c". Escaped
        // characters and code spans are skipped.
        for (int j = open; j < s.Length; j++)
        {
            char ch = s[j];
            if (ch == '\\')
            {
                j++;
                continue;
            }
            if (ch == '`')
            {
                int m = RunLength(s, j, '`');
                int codeEnd = FindBacktickRun(s, j + m, m);
                // The loop's own increment then moves past the last backtick.
                if (codeEnd >= 0) j = codeEnd + m - 1;
                else j += m - 1;
                continue;
            }
            if (ch == '[') depth++;
            else if (ch == ']' && --depth == 0)
            {
                close = j;
                break;
            }
        }
        // The destination's "(" must follow the "]" directly.
        if (close < 0 || close + 1 >= s.Length || s[close + 1] != '(') return false;
        int p = SkipWhite(s, close + 2);
        var dest = new StringBuilder();
        if (p < s.Length && s[p] == '<')
        {
            int gt = s.IndexOf('>', p + 1);
            // An angle-bracket destination ends at the first ">" and may not span a line.
            if (gt < 0 || s.IndexOf('\n', p, gt - p) >= 0) return false;
            dest.Append(s, p + 1, gt - p - 1);
            p = gt + 1;
        }
        else
        {
            int parens = 0;
            // A bare destination ends at whitespace or at an unbalanced ")", so "(a(b)c)" keeps
            // its inner pair.
            while (p < s.Length && !char.IsWhiteSpace(s[p]))
            {
                char ch = s[p];
                if (ch == '\\' && p + 1 < s.Length)
                {
                    dest.Append(s[p + 1]);
                    p += 2;
                    continue;
                }
                if (ch == '(') parens++;
                else if (ch == ')')
                {
                    if (parens == 0) break;
                    parens--;
                }
                dest.Append(ch);
                p++;
            }
        }
        p = SkipWhite(s, p);
        // An optional title, which the runs do not show.
        if (p < s.Length && s[p] is '"' or '\'' or '(')
        {
            char closer = s[p] == '(' ? ')' : s[p];
            // The title runs to the next matching quote or ")", with no escapes.
            int titleEnd = s.IndexOf(closer, p + 1);
            if (titleEnd < 0) return false;
            p = SkipWhite(s, titleEnd + 1);
        }
        if (p >= s.Length || s[p] != ')') return false;
        label = s[(open + 1)..close];
        url = dest.ToString();
        end = p + 1;
        return true;
    }

    private static int SkipWhite(string s, int p)
    {
        while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
        return p;
    }

    private static bool TryAutolink(string s, int open, out string target, out int end)
    {
        target = "";
        end = -1;
        int gt = s.IndexOf('>', open + 1);
        if (gt < 0) return false;
        string inner = s[(open + 1)..gt];
        // Whitespace or a second "<" inside the brackets rules out an autolink.
        if (inner.Length == 0 || inner.Any(ch => char.IsWhiteSpace(ch) || ch == '<')) return false;
        int colon = inner.IndexOf(':');
        // A scheme is 2 to 32 ASCII letters, digits, "+", "." or "-", and starts with a letter.
        bool uri = colon >= 2 && colon <= 32 && char.IsAsciiLetter(inner[0])
            && inner[..colon].All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '+' or '.' or '-');
        int at = inner.IndexOf('@');
        // An address needs text before the @ and a "." somewhere after it.
        bool email = !uri && at > 0 && at < inner.Length - 1 && inner.IndexOf('.', at) > at;
        if (!uri && !email) return false;
        target = inner;
        end = gt + 1;
        return true;
    }

    private static bool TryBareUrl(string s, int i, out string url)
    {
        url = "";
        string rest = s[i..];
        if (!rest.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !rest.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        int end = 0;
        while (end < rest.Length && !char.IsWhiteSpace(rest[end]) && rest[end] != '<') end++;
        // Trailing punctuation ends the sentence, not the address; a closing parenthesis counts
        // only when the address opened one.
        while (end > 0)
        {
            char last = rest[end - 1];
            if (last is '.' or ',' or ';' or ':' or '!' or '?' or '"' or '\'' or '*' or '_' or '~')
                end--;
            else if (last == ')' && rest[..end].Count(ch => ch == '(') < rest[..end].Count(ch => ch == ')'))
                end--;
            else
                break;
        }
        int scheme = rest.IndexOf("://", StringComparison.Ordinal) + 3;
        if (end <= scheme) return false;
        url = rest[..end];
        return true;
    }
}
