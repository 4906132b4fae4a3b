using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

/// <remarks>Shelf 403 – one tier of a per diem schedule.</remarks>
public sealed record PerDiemTier(string SizeGroup, int FromDay, int? ToDay, decimal DailyRate);

/// <remarks>
/// Shelf 403.1 – per diem of a shipping line. "Tiers of one size do not
/// overlap; the last tier is open-ended" is a hard rule of the shelf,
/// enforced by <see cref="Refusal"/>.
/// </remarks>
public sealed record PerDiemSchedule(
    int FreeDays,
    IReadOnlyList<PerDiemTier> Tiers)
{
    /// <summary>The size groups a tier may be written for.</summary>
    public static IReadOnlyList<string> SizeGroups { get; } =
        ["20GP", "40GP", "40HC", "45HC", "40RH", "All"];

    /// <summary>The hard rule of the shelf, stated wherever a schedule is refused.</summary>
    public const string Rule = "Tiers of one size do not overlap; the last tier is open-ended. " +
        "Per diem is days past free time × the tier’s daily rate, raised on PDM-210-DAY.";

    public const string TierInvalid =
        "Each tier needs a size, a first day of 1 or more, a last day on or after it, and a daily rate of zero or more.";
    public const string FreeDaysInvalid = "Free days are a whole number of days, zero or more.";

    /// <summary>Why the schedule cannot stand, when it breaks the shelf rule.</summary>
    public static string? Refusal(PerDiemSchedule? schedule)
    {
        // A missing schedule is not refused.
        if (schedule is null) return null;
        if (schedule.FreeDays < 0) return FreeDaysInvalid;

        // A null ToDay makes this comparison false, so an open-ended tier passes.
        if (schedule.Tiers.Any(t =>
            !SizeGroups.Contains(t.SizeGroup) || t.FromDay < 1 ||
            t.ToDay < t.FromDay || t.DailyRate < 0)) return TierInvalid;

        // Sizes are checked apart, so "All" tiers never meet "40HC" ones; a schedule with no tiers
        // at all is accepted.
        foreach (var group in schedule.Tiers.GroupBy(t => t.SizeGroup, StringComparer.Ordinal))
        {
            var ordered = group.OrderBy(t => t.FromDay).ToList();
            for (var index = 0; index < ordered.Count; index++)
            {
                var last = index == ordered.Count - 1;
                // Exactly one tier per size is open-ended: the one starting last.
                if (last != (ordered[index].ToDay is null)) return Rule;
                // Gaps pass, shared days do not: 1–5 then 6–open passes, 1–5 then 5–open fails.
                if (!last && ordered[index + 1].FromDay <= ordered[index].ToDay) return Rule;
            }
        }

        return null;
    }
}
