using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixrito.Chat;

/// <summary>Reads numbers out of what a person typed into a settings box.</summary>
public static partial class Numeric
{
    [GeneratedRegex(@"-?\d+(?:\.\d+)?")]
    private static partial Regex Number();

    /// <summary>
    /// The first number in <paramref name="text"/>, sign included ("-5 s" gives -5, "2.5 min"
    /// gives 2.5), or null when there is none.
    /// </summary>
    public static double? FirstNumber(string text)
    {
        var match = Number().Match(text);
        return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;
    }
}
