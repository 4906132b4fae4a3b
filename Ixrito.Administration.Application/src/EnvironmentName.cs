using System.Text.RegularExpressions;

namespace Ixrito.Administration.Application;

/// <summary>
/// What a name must be before it will be asked of the create endpoint.
/// </summary>
public static partial class EnvironmentName
{
    public const int MaxLength = 16;

    /// <summary>The rule, in words — shown under the field.</summary>
    public const string Rule = "Letters and digits only, up to 16 — it becomes part of every database name.";

    /// <summary>
    /// Upper case fails here; callers are expected to pass text through AsTyped first, so "Dev1"
    /// becomes "dev1" and passes.
    /// </summary>
    public static bool IsValid(string? name) => name is not null && Segment().IsMatch(name);

    /// <summary>The stated reason, or null when the name is acceptable.</summary>
    public static string? Validate(string? name) => IsValid(name) ? null : Rule;

    /// <summary>
    /// What the field shows: lower case and nothing else, so that what is
    /// displayed is what is checked.
    /// </summary>
    public static string AsTyped(string? text) => (text ?? "").ToLowerInvariant();

    /// <summary>
    /// Anchored at both ends, so "dev 1" or "dev-1" fails outright; the 16 must match MaxLength and
    /// the wording of Rule.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]{1,16}$")]
    private static partial Regex Segment();
}
