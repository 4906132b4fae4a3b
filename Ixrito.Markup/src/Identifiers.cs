using System.Text;
using System.Text.RegularExpressions;

namespace Ixrito.Markup;

/// <summary>
/// What the generators in this namespace do between a name in a document and the identifier in
/// the code, said once.
/// </summary>
public static class Identifiers
{
    /// <summary>
    /// Characters that are not letters or digits are dropped, and the next one is uppercased.
    /// Example: "first-name x" becomes "FirstNameX". A leading digit is kept, so the result may
    /// fail IsIdentifier.
    /// </summary>
    public static string Pascal(string name)
    {
        var builder = new StringBuilder(name.Length);
        var upper = true;
        foreach (var c in name)
        {
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(upper ? char.ToUpperInvariant(c) : c);
                upper = false;
            }
            else upper = true;
        }
        return builder.ToString();
    }

    /// <summary>
    /// An ASCII identifier: a letter or underscore, then letters, digits and underscores.
    /// </summary>
    public static bool IsIdentifier(string s) =>
        Regex.IsMatch(s, @"^[A-Za-z_][A-Za-z0-9_]*$");

    /// <summary>
    /// Backslashes are escaped first so the escapes added after them are not doubled. CR is dropped
    /// and LF becomes \n.
    /// </summary>
    public static string StringLiteral(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";
}
