namespace Ixrito.DataFactory.Application.Pipelines;

using System.Text.RegularExpressions;

public static partial class PipelineNameRule
{
    /// <summary>
    /// Lowercase words joined by hyphens: letters and digits only, nothing at the ends.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex Shape();

    /// <summary>
    /// Says why a name will not do, or null when it will do.
    /// </summary>
    public static string? Refuse(string name, IReadOnlyCollection<string> existing)
    {
        // Blank or whitespace-only names stop here, so the shape check and duplicate lookup only
        // ever see non-blank text.
        if (string.IsNullOrWhiteSpace(name))
        {
            return "A name is required.";
        }

        if (!Shape().IsMatch(name))
        {
            return "Use lowercase letters, digits and hyphens — like sales-ledger-daily.";
        }

        // Ordinal match: existing names are compared exactly, so only identical text counts as
        // taken.
        if (existing.Contains(name, StringComparer.Ordinal))
        {
            return $"A pipeline named {name} already exists.";
        }

        return null;
    }

    /// <summary>
    /// True exactly when Refuse finds nothing to object to, so both always agree.
    /// </summary>
    public static bool IsAcceptable(string name, IReadOnlyCollection<string> existing)
        => Refuse(name, existing) is null;
}
