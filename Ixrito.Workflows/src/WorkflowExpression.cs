/*
 * Parses and evaluates the expression language described below, working on text values throughout.
 * Check and EvaluateBool both strip the leading '=' with Body, then run the Parser, which
 * tokenizes the whole text up front and builds a tree of Literal, Name, Unary and Binary records
 * by recursive descent. Check walks that tree only for the names it reads and tests each one
 * against the scope's symbol paths. EvaluateBool walks it with Evaluate, reading names from the
 * run's variables. Errors from either stage travel as FormatException, which Check turns into a
 * message and EvaluateBool turns into false.
 */
using System.Globalization;
using System.Text;

namespace Ixrito.Workflows;

/// <summary>
/// The expression language of a flow: a connection's <c>when</c> and a set-variable step's
/// <c>value</c> when it starts with <c>=</c>. An expression reads the run's inputs as
/// <c>Workflow.Inputs.name</c> and the variables earlier steps set as <c>Local.name</c> (a bare
/// <c>name</c> reads the same variable), and combines them with literals (<c>42</c>,
/// <c>"text"</c>, <c>'text'</c>, <c>true</c>, <c>false</c>), comparisons (<c>= == != &lt;&gt; &lt;
/// &lt;= &gt; &gt;=</c>), arithmetic (<c>+ - * /</c>), text joining (<c>&amp;</c>), <c>and</c>/<c>&amp;&amp;</c>,
/// <c>or</c>/<c>||</c>, <c>not</c>/<c>!</c> and parentheses. Keywords ignore case.
/// </summary>
/// <remarks>
/// Every value a run carries is text, so comparisons read both sides as numbers when both are
/// numbers, as yes/no when one side is <c>true</c>/<c>false</c>, and otherwise as text ignoring case.
/// A name with no value reads as blank.
/// </remarks>
public static class WorkflowExpression
{
    /// <summary>Whether a stored value is an expression (it starts with <c>=</c>) rather than plain text.</summary>
    public static bool IsExpression(string? value) =>
        value is not null && value.TrimStart().StartsWith('=');

    /// <summary>Whether <paramref name="expression"/> parses and every name it reads is in <paramref name="scope"/>.</summary>
    public static WorkflowExpressionResult Check(string? expression, WorkflowScope scope)
    {
        // Body is applied before the blank test, so a lone '=' counts as empty rather than
        // reaching the parser.
        if (string.IsNullOrWhiteSpace(Body(expression)))
            return new WorkflowExpressionResult(false, "the expression is empty.");
        Node root;
        try
        {
            // Tokenizing happens inside the Parser constructor, so bad characters, unclosed text
            // and malformed numbers also surface here as FormatException.
            root = new Parser(Body(expression)).ParseAll();
        }
        catch (FormatException ex)
        {
            return new WorkflowExpressionResult(false, ex.Message);
        }

        // Paths compare ordinally, so a name must match the scope's case exactly here even though
        // keywords ignore case.
        var known = scope.Symbols.Select(s => s.Path).ToHashSet(StringComparer.Ordinal);
        foreach (var name in Names(root))
        {
            // A bare name passes when its 'Local.' form is in scope, which matches Lookup reading
            // a bare name as a variable: 'total' is accepted when the scope holds 'Local.total'.
            // Only the first unknown name is reported.
            if (!known.Contains(name) && !known.Contains("Local." + name))
            {
                return new WorkflowExpressionResult(false,
                    $"'{name}' is not an input of this workflow or a variable an earlier step sets.");
            }
        }

        return new WorkflowExpressionResult(true, null);
    }

    /// <summary>
    /// Evaluates a condition against a run's variables. <paramref name="inputNames"/> are the names
    /// <c>Workflow.Inputs.</c> may read. An expression that does not parse, or cannot be computed,
    /// is false: a branch never fires on something it cannot read.
    /// </summary>
    public static bool EvaluateBool(string? expression, IReadOnlyDictionary<string, string> vars, IReadOnlySet<string> inputNames)
    {
        // A blank condition, or a lone '=', is false rather than an error.
        if (string.IsNullOrWhiteSpace(Body(expression)))
            return false;
        // Parse errors, text used in arithmetic and division by zero all throw FormatException,
        // which becomes false below.
        try
        {
            var root = new Parser(Body(expression)).ParseAll();
            // Truth turns any result into yes/no, so a condition that yields text or a number
            // still decides: "0" is false and "abc" is true.
            return Truth(Evaluate(root, vars, inputNames));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Strips one leading '=' that marks an expression, but not the start of '=='. For example, "=
    /// a &gt; 1" becomes "a &gt; 1", while "== 1" is kept whole and then fails to parse.
    /// </summary>
    static string Body(string? expression)
    {
        var text = (expression ?? "").Trim();
        return text.StartsWith('=') && !text.StartsWith("==", StringComparison.Ordinal) ? text[1..].Trim() : text;
    }

    // --- Syntax tree ---------------------------------------------------------

    abstract record Node;
    sealed record Literal(object? Value) : Node;
    sealed record Name(string Path) : Node;
    sealed record Unary(string Op, Node Operand) : Node;
    sealed record Binary(string Op, Node Left, Node Right) : Node;

    /// <summary>
    /// Lists every Name in the tree from left to right, duplicates included; literals contribute
    /// none.
    /// </summary>
    static IEnumerable<string> Names(Node node) => node switch
    {
        Name n => [n.Path],
        Unary u => Names(u.Operand),
        Binary b => Names(b.Left).Concat(Names(b.Right)),
        _ => [],
    };

    // --- Evaluation ----------------------------------------------------------

    static object? Evaluate(Node node, IReadOnlyDictionary<string, string> vars, IReadOnlySet<string> inputNames)
    {
        // Values here are null (a name with no value), string (variables and text literals),
        // double (number literals and arithmetic) or bool (literals, comparisons, and/or/not). The
        // helpers below convert between these types for each operator.
        switch (node)
        {
            case Literal l:
                return l.Value;
            case Name n:
                return Lookup(n.Path, vars, inputNames);
            case Unary u:
                var operand = Evaluate(u.Operand, vars, inputNames);
                // The parser builds only '-' and 'not' unary nodes, so anything but '-' is the
                // logical not. Negating text that is not a number throws.
                return u.Op == "-" ? -Number(operand) : !Truth(operand);
            case Binary { Op: "and" } b:
                // C#'s && skips the right side when the left is false, so an error on the right,
                // such as division by zero, does not spoil the condition then. In the same way,
                // 'or' stops at a true left.
                return Truth(Evaluate(b.Left, vars, inputNames)) && Truth(Evaluate(b.Right, vars, inputNames));
            case Binary { Op: "or" } b:
                return Truth(Evaluate(b.Left, vars, inputNames)) || Truth(Evaluate(b.Right, vars, inputNames));
            case Binary b:
                var left = Evaluate(b.Left, vars, inputNames);
                var right = Evaluate(b.Right, vars, inputNames);
                // '+' adds when both sides read as numbers and otherwise joins them as text: "2" +
                // "3" gives 5, and "a" + 1 gives "a1". '&' always joins, while '-', '*' and '/'
                // demand numbers on both sides.
                return b.Op switch
                {
                    "=" => Same(left, right),
                    "!=" => !Same(left, right),
                    "<" => Order(left, right) < 0,
                    "<=" => Order(left, right) <= 0,
                    ">" => Order(left, right) > 0,
                    ">=" => Order(left, right) >= 0,
                    "&" => Text(left) + Text(right),
                    "+" => TryNumber(left, out var x) && TryNumber(right, out var y) ? x + y : Text(left) + Text(right),
                    "-" => Number(left) - Number(right),
                    "*" => Number(left) * Number(right),
                    "/" => Number(right) == 0 ? throw new FormatException("division by zero") : Number(left) / Number(right),
                    _ => throw new FormatException($"unknown operator '{b.Op}'"),
                };
            default:
                throw new FormatException("unknown expression");
        }
    }

    /// <summary>
    /// An input path reads only names listed in inputNames, so 'Workflow.Inputs.x' is blank when x
    /// is merely a variable. 'Local.x' and a bare 'x' read the same key. A missing key gives null,
    /// which Text reads as "" and Truth reads as false.
    /// </summary>
    static string? Lookup(string path, IReadOnlyDictionary<string, string> vars, IReadOnlySet<string> inputNames)
    {
        const string inputs = "Workflow.Inputs.";
        const string local = "Local.";
        if (path.StartsWith(inputs, StringComparison.Ordinal))
        {
            var name = path[inputs.Length..];
            return inputNames.Contains(name) && vars.TryGetValue(name, out var input) ? input : null;
        }

        var key = path.StartsWith(local, StringComparison.Ordinal) ? path[local.Length..] : path;
        return vars.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Equality tries numbers first, so "1.0" = 1 is true. It then tries yes/no, but only when one
    /// side is an actual bool: a variable holding "True" equals the literal true. When a side does
    /// not parse as yes/no, the text comparison decides, ignoring case, so "yes" = true is false.
    /// </summary>
    static bool Same(object? left, object? right)
    {
        if (TryNumber(left, out var x) && TryNumber(right, out var y))
            return x == y;
        if ((left is bool || right is bool) && TryBool(left, out var p) && TryBool(right, out var q))
            return p == q;
        return string.Equals(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Orders numerically only when both sides are numbers, so "10" &gt; "9" is true. Otherwise it
    /// orders by text ignoring case, so "10" &gt; "abc" is false. Bools take the text path as
    /// "true"/"false".
    /// </summary>
    static int Order(object? left, object? right) =>
        TryNumber(left, out var x) && TryNumber(right, out var y)
            ? x.CompareTo(y)
            : string.Compare(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Text is tried as yes/no, then as a number, then as non-blank. So "false", "0" and " " are
    /// false, while "no" is true because it is neither a yes/no word nor a number.
    /// </summary>
    static bool Truth(object? value) => value switch
    {
        bool b => b,
        double d => d != 0,
        string s when TryBool(s, out var b) => b,
        string s when TryNumber(s, out var d) => d != 0,
        string s => s.Trim().Length > 0,
        _ => false,
    };

    static bool TryBool(object? value, out bool result)
    {
        switch (value)
        {
            case bool b:
                result = b;
                return true;
            case string s when bool.TryParse(s.Trim(), out var parsed):
                result = parsed;
                return true;
            default:
                result = false;
                return false;
        }
    }

    /// <summary>
    /// Accepts doubles, and text parsed in the invariant culture after trimming, so "1.5" and "1e3"
    /// are numbers but "1,5" is not. Bools and null are never numbers.
    /// </summary>
    static bool TryNumber(object? value, out double result)
    {
        switch (value)
        {
            case double d:
                result = d;
                return true;
            case string s when double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                result = parsed;
                return true;
            default:
                result = 0;
                return false;
        }
    }

    static double Number(object? value) =>
        TryNumber(value, out var d) ? d : throw new FormatException($"'{Text(value)}' is not a number");

    /// <summary>
    /// Numbers print in the invariant culture, so 5.0 becomes "5" and 0.5 becomes "0.5".
    /// </summary>
    static string Text(object? value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        double d => d.ToString(CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    // --- Parsing -------------------------------------------------------------

    sealed class Parser
    {
        /// <summary>
        /// Built once in the constructor. It always ends with an 'end' token, and no parse step
        /// consumes that token, so Peek never runs past the list.
        /// </summary>
        readonly List<(string Kind, string Text, int At)> _tokens;
        int _next;

        public Parser(string text) => _tokens = Tokenize(text);

        public Node ParseAll()
        {
            var node = Or();
            if (Peek.Kind != "end")
                throw new FormatException($"unexpected '{Peek.Text}' at position {Peek.At + 1}.");
            return node;
        }

        (string Kind, string Text, int At) Peek => _tokens[_next];

        bool Accept(params string[] ops)
        {
            // Matches only op and word tokens, ignoring case, so 'AND', 'Or' and 'NOT' all work.
            // String and number tokens never match, even when their text equals an operator.
            if (Peek.Kind is "op" or "word" && ops.Any(o => string.Equals(o, Peek.Text, StringComparison.OrdinalIgnoreCase)))
            {
                _next++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Precedence runs from loosest to tightest: or, and, not, comparison, then + - &amp;, then
        /// * /, then unary minus, then values and parentheses. Or and And fold to the left, so 'a
        /// or b or c' is (a or b) or c.
        /// </summary>
        Node Or()
        {
            var left = And();
            while (Accept("or", "||"))
                left = new Binary("or", left, And());
            return left;
        }

        Node And()
        {
            var left = Not();
            while (Accept("and", "&&"))
                left = new Binary("and", left, Not());
            return left;
        }

        /// <summary>
        /// 'not' binds looser than comparison, so 'not a = b' reads as not (a = b); repeated nots
        /// nest.
        /// </summary>
        Node Not() => Accept("not", "!") ? new Unary("not", Not()) : Comparison();

        /// <summary>
        /// Takes at most one comparison: in 'a &lt; b &lt; c' the second '&lt;' is left unconsumed,
        /// and ParseAll reports it as unexpected. The operator text is read before Accept moves
        /// past it, then '==' is folded into '=' and '&lt;&gt;' into '!='.
        /// </summary>
        Node Comparison()
        {
            var left = Additive();
            var op = Peek.Text;
            if (Accept("=", "==", "!=", "<>", "<", "<=", ">", ">="))
            {
                op = op switch { "==" => "=", "<>" => "!=", _ => op };
                return new Binary(op, left, Additive());
            }
            return left;
        }

        Node Additive()
        {
            var left = Multiplicative();
            while (true)
            {
                var op = Peek.Text;
                if (!Accept("+", "-", "&"))
                    return left;
                left = new Binary(op, left, Multiplicative());
            }
        }

        Node Multiplicative()
        {
            var left = Negation();
            while (true)
            {
                var op = Peek.Text;
                if (!Accept("*", "/"))
                    return left;
                left = new Binary(op, left, Negation());
            }
        }

        /// <summary>
        /// Unary minus binds tighter than * and /, so '-2 * 3' is (-2) * 3 and '--2' is 2.
        /// </summary>
        Node Negation() => Accept("-") ? new Unary("-", Negation()) : Primary();

        Node Primary()
        {
            var token = Peek;
            switch (token.Kind)
            {
                case "number":
                    _next++;
                    return new Literal(double.Parse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture));
                case "string":
                    _next++;
                    return new Literal(token.Text);
                case "word" when string.Equals(token.Text, "true", StringComparison.OrdinalIgnoreCase):
                    _next++;
                    return new Literal(true);
                case "word" when string.Equals(token.Text, "false", StringComparison.OrdinalIgnoreCase):
                    _next++;
                    return new Literal(false);
                // Reached when a keyword sits where a value belongs, as in 'a and or b' or an
                // expression that starts with 'and'.
                case "word" when token.Text.ToLowerInvariant() is "and" or "or" or "not":
                    throw new FormatException($"'{token.Text}' needs a value before it at position {token.At + 1}.");
                case "word":
                    _next++;
                    return new Name(token.Text);
                // Parentheses leave no node of their own; the grouping lives only in the tree's
                // shape.
                case "op" when token.Text == "(":
                    _next++;
                    var inner = Or();
                    if (!Accept(")"))
                        throw new FormatException($"a '(' at position {token.At + 1} is never closed.");
                    return inner;
                case "end":
                    throw new FormatException("the expression ends where a value was expected.");
                default:
                    throw new FormatException($"unexpected '{token.Text}' at position {token.At + 1}.");
            }
        }

        /// <summary>
        /// Produces (kind, text, start index) triples of the kinds number, string, word and op.
        /// Error messages add 1 to the index to give positions counted from 1.
        /// </summary>
        static List<(string Kind, string Text, int At)> Tokenize(string text)
        {
            var tokens = new List<(string, string, int)>();
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                var start = i;
                // A number starts with a digit, or with a '.' before a digit as in ".5". It then
                // takes every digit and dot, so "1.2.3" is rejected below. Letters end a number,
                // so "1e5" stops at 1 and the parser then rejects 'e5' as unexpected.
                if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                        i++;
                    var number = text[start..i];
                    if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        throw new FormatException($"'{number}' is not a number.");
                    tokens.Add(("number", number, start));
                }
                else if (c is '"' or '\'')
                {
                    // Only the quote character that opened the text closes it, so "it's" needs no
                    // escaping. The token's text has its quotes removed.
                    var value = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= text.Length)
                            throw new FormatException($"the text starting at position {start + 1} is never closed.");
                        if (text[i] == c)
                        {
                            // A doubled quote stands for one quote inside the text.
                            if (i + 1 < text.Length && text[i + 1] == c)
                            {
                                value.Append(c);
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        value.Append(text[i++]);
                    }
                    tokens.Add(("string", value.ToString(), start));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    // Names may hold dots, so 'Workflow.Inputs.count' is one word. Keywords such
                    // as 'and' also arrive as words, and the parser tells them apart.
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or '.'))
                        i++;
                    var word = text[start..i];
                    if (word.EndsWith('.') || word.Contains(".."))
                        throw new FormatException($"'{word}' is not a complete name.");
                    tokens.Add(("word", word, start));
                }
                else
                {
                    // Two-character operators are tried first, so '<=' is not split into '<' and
                    // '='. A lone '&' stays text joining, while '&&' means and.
                    var two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                    if (two is "==" or "!=" or "<>" or "<=" or ">=" or "&&" or "||")
                    {
                        tokens.Add(("op", two, start));
                        i += 2;
                    }
                    else if (c is '=' or '<' or '>' or '+' or '-' or '*' or '/' or '&' or '!' or '(' or ')')
                    {
                        tokens.Add(("op", c.ToString(), start));
                        i++;
                    }
                    else
                    {
                        throw new FormatException($"'{c}' at position {start + 1} is not part of an expression.");
                    }
                }
            }

            // Every parse path reaches this sentinel: Primary reports it as a missing value, and
            // ParseAll takes it as a normal finish.
            tokens.Add(("end", "", text.Length));
            return tokens;
        }
    }
}
