using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ixrito.Markup;

public sealed record RecordFormPartyRole(
    string Key, string Label, bool Required,
    string? SameFieldAs, string? WhenEmpty);

public sealed record RecordFormCardField(string Label, string? Derive, bool Mono);

/// <summary>
/// Null Value marks a presence test; otherwise Holds yields (value == Value) == !Negate, so Value
/// "x" with Negate true holds for "y" and for null.
/// </summary>
public sealed record RecordFormPredicate(string Driver, string? Value, bool Negate)
{
    /// <summary>
    /// The quoted value may be empty but never contains an apostrophe.
    /// </summary>
    private static readonly Regex Compare = new(
        @"^\s*([A-Za-z_][A-Za-z0-9_.]*)\s*(==|!=)\s*'([^']*)'\s*$");

    /// <summary>
    /// Only single spaces around "is set" match; Holds treats whitespace-only values as unset.
    /// </summary>
    private static readonly Regex IsSet = new(
        @"^\s*([A-Za-z_][A-Za-z0-9_.]*) is set\s*$");

    /// The forms.record.v1 `showWhen` predicate grammar (one comparison or
    /// one presence test per string), or null when the text is neither.
    public static RecordFormPredicate? Parse(string? text)
    {
        if (text is null)
        {
            return null;
        }
        var match = Compare.Match(text);
        if (match.Success)
        {
            return new(match.Groups[1].Value, match.Groups[3].Value,
                match.Groups[2].Value == "!=");
        }
        match = IsSet.Match(text);
        return match.Success ? new(match.Groups[1].Value, null, false) : null;
    }

    /// The one predicate rule renderer and engine-side filters both honour.
    /// An absent driver counts toward no value.
    public bool Holds(string? value)
        => Value is null ? !string.IsNullOrWhiteSpace(value) : value == Value == !Negate;
}
