using System.Globalization;

namespace Ixrito.Accounting.Storage;

/// <summary>Balances travel as text: a double round-trip would leave fractions no one ever entered.</summary>
public static class Money
{
    /// <summary>
    /// Unreadable or null text reads as 0m instead of throwing.
    /// </summary>
    public static decimal Parse(string value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0m;

    /// <summary>
    /// Invariant culture, so 1234.5 is written as "1234.5" whatever the server locale.
    /// </summary>
    public static string Write(decimal value) => value.ToString(CultureInfo.InvariantCulture);
}
