using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Ixrito.Markup.Logic;

/// <summary>
/// The interpreter's tiny expression grammar:
/// <list type="bullet">
///   <item><description>a value expression: a string/number/bool literal or a typed control
///   property read (<c>txtEmail.Text</c>), used by connector inputs and
///   write-back sources;</description></item>
///   <item><description>an assignment <c>target</c>: a typed control property
///   (<c>txtFirstName.Text</c>) written from a <c>jsonPath(...)</c> output.</description></item>
/// </list>
/// Anything outside it is declarative-only.
/// </summary>
public static class LogicExpression
{
    /// <summary>
    /// Exactly one dot, as in "txtEmail.Text"; nested paths like "a.b.c" do not match.
    /// </summary>
    private static readonly Regex Member = new(@"^[A-Za-z_][A-Za-z0-9_]*\.[A-Za-z_][A-Za-z0-9_]*$",
        RegexOptions.Compiled);
    /// <summary>
    /// Optional sign and decimals; forms like "1e5" or ".5" are rejected.
    /// </summary>
    private static readonly Regex Number = new(@"^-?\d+(\.\d+)?$", RegexOptions.Compiled);

    public static bool IsTargetExpression(string expr)
        => Member.IsMatch((expr ?? "").Trim());

    public static bool IsValueExpression(string expr)
    {
        expr = (expr ?? "").Trim();
        // The words true, false and null are matched case-sensitively; "True" would be read as
        // neither.
        return IsQuoted(expr) || Number.IsMatch(expr)
               || expr == "true" || expr == "false" || expr == "null"
               || Member.IsMatch(expr);
    }

    /// <summary>
    /// Evaluate a value expression against the live form: a literal, or a
    /// <c>control.Property</c> typed read reflected off the named control.
    /// Throws <see cref="NotSupportedException"/> for anything outside
    /// the grammar (caught upstream as a reported error).
    /// </summary>
    public static object? EvaluateValue(string expr, FormInstance form)
    {
        expr = (expr ?? "").Trim();
        // Quotes are stripped without any unescaping, so "'a'b'" yields "a'b".
        if (IsQuoted(expr)) return expr[1..^1];
        if (expr == "true") return true;
        if (expr == "false") return false;
        if (expr == "null") return null;
        if (Number.IsMatch(expr))
            return expr.Contains('.')
                ? double.Parse(expr, CultureInfo.InvariantCulture)
                : long.Parse(expr, CultureInfo.InvariantCulture);
        if (Member.IsMatch(expr))
        {
            var (control, prop) = Split(expr);
            return Property(form, control, prop).GetValue(Control(form, control));
        }
        throw new NotSupportedException($"expression '{expr}' is not supported on the web (declarative-only).");
    }

    /// <summary>
    /// Write a value into a typed control property. The value is coerced to
    /// the property's .NET type at assignment.
    /// </summary>
    public static void AssignTarget(string expr, object? value, FormInstance form)
    {
        // Unlike the value path, the target is not checked against the grammar here; an expression
        // without a dot makes Split throw.
        var (control, prop) = Split(expr.Trim());
        var ui = Control(form, control);
        var property = Property(form, control, prop);
        property.SetValue(ui, Coerce(value, property.PropertyType));
    }

    /// <summary>
    /// Pipe a query's rows into a control property. Assigns the list
    /// directly when the property accepts one, else replaces the elements of
    /// a mutable <see cref="System.Collections.IList"/> the control already
    /// holds (e.g. a grid's row collection).
    /// </summary>
    public static void AssignItems(string target, IEnumerable<object?> items, FormInstance form)
    {
        var (control, prop) = Split(target.Trim());
        var ui = Control(form, control);
        var property = Property(form, control, prop);
        var list = items.ToList();
        // Checks whether a List<object?> fits the property, which is true for properties typed as
        // IEnumerable or object.
        if (property.CanWrite && property.PropertyType.IsAssignableFrom(typeof(List<object?>)))
        {
            property.SetValue(ui, list);
            return;
        }
        // A read-only property that holds no IList is left untouched and no error is raised.
        if (property.GetValue(ui) is System.Collections.IList target_list)
        {
            target_list.Clear();
            foreach (var row in list) target_list.Add(row);
        }
    }

    /// <summary>
    /// Both ends must use the same quote character, and a lone quote character is not treated as
    /// quoted.
    /// </summary>
    private static bool IsQuoted(string s) => s.Length >= 2
        && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\''));

    private static (string Control, string Property) Split(string expr)
    {
        var dot = expr.IndexOf('.');
        return (expr[..dot], expr[(dot + 1)..]);
    }

    private static UiElement Control(FormInstance form, string name)
        => form.Named.TryGetValue(name, out var ui)
            ? ui
            : throw new NotSupportedException($"the form has no control named '{name}'.");

    private static PropertyInfo Property(FormInstance form, string control, string prop)
        => Control(form, control).GetType().GetProperty(prop,
               BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
           ?? throw new NotSupportedException($"control '{control}' has no property '{prop}'.");

    private static object? Coerce(object? value, Type targetType)
    {
        var t = Nullable.GetUnderlyingType(targetType) ?? targetType;
        // Null becomes the default for non-nullable value types, for example 0 for an int property,
        // rather than failing.
        if (value is null) return t.IsValueType && t == targetType ? Activator.CreateInstance(t) : null;
        if (t.IsInstanceOfType(value)) return value;
        if (t == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
        // For example, long 5 assigned to an int property becomes 5, while "abc" cannot convert
        // and is passed on raw, so SetValue may throw later.
        try { return Convert.ChangeType(value, t, CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            // Not convertible: keep the raw value.
            return t == typeof(string) ? value.ToString() : value;
        }
    }
}
