using System.Globalization;

namespace Ixrito.Drayage;

/// <summary>
/// A date as an ISO date only (<c>yyyy-MM-dd</c>, invariant culture); an absent date reads
/// <c>—</c>, not nothing.
/// </summary>
public static class RecordDates
{
  /// <summary>
  /// Invariant culture keeps the date from picking up the machine's calendar or digits.
  /// </summary>
  public static string Of(DateOnly? date)
    => date is { } d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "—";
}
