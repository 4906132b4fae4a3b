using System.Globalization;
using System.Text.RegularExpressions;
using Ixrito.DataFactory.Application.Monitoring;

namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>
/// When a trigger fires, read off its recurrence text. The recurrences it reads:
/// <list type="bullet">
///   <item><description><c>Daily 02:15 UTC</c> — every day at that time (the zone is <c>UTC</c> when left
///   out, or a time-zone id such as <c>Europe/London</c>);</description></item>
///   <item><description><c>Weekly Mon,Thu 06:00 UTC</c> — on those days at that time;</description></item>
///   <item><description><c>Hourly</c>, <c>Hourly :30</c> — every hour, on the minute given;</description></item>
///   <item><description><c>Every 15 minutes</c>, <c>Every 2 hours</c>, <c>Every 1 day</c> — fixed steps counted
///   from midnight UTC, 1 January 1970.</description></item>
/// </list>
/// A change-feed trigger's recurrence names the dataset it watches (<see cref="WatchedDataset"/>); a
/// manual trigger has no schedule.
/// </summary>
public static class TriggerSchedule
{
    /// <summary>The first fire after <paramref name="now"/>; null for a kind that runs on no clock, or a
    /// recurrence that does not read.</summary>
    public static DateTimeOffset? NextFire(TriggerKind kind, string recurrence, DateTimeOffset now) =>
        Upcoming(kind, recurrence, now, 1) is [var first, ..] ? first : null;

    /// <summary>The next <paramref name="count"/> fires after <paramref name="now"/>, soonest first; empty for
    /// a kind that runs on no clock, or a recurrence that does not read.</summary>
    public static IReadOnlyList<DateTimeOffset> Upcoming(TriggerKind kind, string recurrence, DateTimeOffset now, int count)
    {
        if (kind is not (TriggerKind.Schedule or TriggerKind.Tumbling) || count <= 0
            || !Recurrence.TryParse(recurrence, out var schedule, out _))
        {
            return [];
        }

        var fires = new List<DateTimeOffset>(count);
        var at = now;
        while (fires.Count < count)
        {
            at = schedule.After(at);
            fires.Add(at);
        }

        return fires;
    }

    /// <summary>The latest slot at or before <paramref name="now"/>. Throws <see cref="FormatException"/> for a
    /// recurrence that does not read.</summary>
    public static DateTimeOffset LatestSlotAtOrBefore(string recurrence, DateTimeOffset now) =>
        Parse(recurrence).AtOrBefore(now);

    /// <summary>The latest window that has closed by <paramref name="now"/>: from the slot before the latest
    /// slot up to the latest slot. Throws <see cref="FormatException"/> for a recurrence that does not
    /// read.</summary>
    public static RunWindow? LatestClosedWindow(string recurrence, DateTimeOffset now)
    {
        var schedule = Parse(recurrence);
        var end = schedule.AtOrBefore(now);
        return new RunWindow(schedule.AtOrBefore(end.AddTicks(-1)), end);
    }

    /// <summary>The dataset a change-feed recurrence names — the longest of <paramref name="datasets"/> that
    /// stands in the text as a whole word, ignoring case — or null when it names none.</summary>
    public static string? WatchedDataset(string recurrence, IEnumerable<string> datasets)
    {
        ArgumentNullException.ThrowIfNull(datasets);
        string? watched = null;
        foreach (var id in datasets)
        {
            if (!string.IsNullOrEmpty(id) && Names(recurrence ?? "", id) && (watched is null || id.Length > watched.Length))
            {
                watched = id;
            }
        }

        return watched;
    }

    /// <summary>Why a recurrence does not read, or null when it does.</summary>
    internal static string? Problem(string recurrence) =>
        Recurrence.TryParse(recurrence, out _, out var problem) ? null : problem;

    private static Recurrence Parse(string recurrence) =>
        Recurrence.TryParse(recurrence, out var schedule, out var problem) ? schedule : throw new FormatException(problem);

    private static bool Names(string text, string id)
    {
        for (var at = text.IndexOf(id, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(id, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = at + id.Length;
            if ((at == 0 || !IsWordChar(text[at - 1])) && (end == text.Length || !IsWordChar(text[end])))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '-';

    private static readonly Regex EveryShapePattern = new(@"^every\s+(?:(\d+)\s*)?(m|mins?|minutes?|h|hrs?|hours?|d|days?)$", RegexOptions.IgnoreCase);
    private static Regex EveryShape() => EveryShapePattern;

    private static readonly Regex HourlyShapePattern = new(@"^hourly(?:\s+(?:at\s+)?:?(\d{1,2}))?$", RegexOptions.IgnoreCase);
    private static Regex HourlyShape() => HourlyShapePattern;

    private static readonly Regex DailyShapePattern = new(@"^daily(?:\s+at)?\s+(\d{1,2}):(\d{2})(?:\s+(\S+))?$", RegexOptions.IgnoreCase);
    private static Regex DailyShape() => DailyShapePattern;

    private static readonly Regex WeeklyShapePattern = new(@"^weekly(?:\s+on)?\s+([a-z]+(?:\s*,\s*[a-z]+|\s+(?!at\b)[a-z]+)*)(?:\s+at)?\s+(\d{1,2}):(\d{2})(?:\s+(\S+))?$", RegexOptions.IgnoreCase);
    private static Regex WeeklyShape() => WeeklyShapePattern;

    /// <summary>A read recurrence: either fixed steps (<see cref="Step"/> from <see cref="Offset"/> past the Unix
    /// epoch) or a time of day on chosen days of the week in a zone.</summary>
    private sealed record Recurrence(TimeSpan Step, TimeSpan Offset, TimeSpan TimeOfDay, IReadOnlySet<DayOfWeek>? Days, TimeZoneInfo Zone)
    {
        private const string Example =
            "write one like \"Daily 02:15 UTC\", \"Weekly Mon 06:00 UTC\", \"Hourly :30\" or \"Every 15 minutes\"";

        private static readonly DayOfWeek[] Week =
            [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday];

        private bool Stepped => Days is null;

        /// <summary>The latest slot at or before <paramref name="at"/>.</summary>
        public DateTimeOffset AtOrBefore(DateTimeOffset at)
        {
            if (Stepped)
            {
                var since = at - DateTimeOffset.UnixEpoch - Offset;
                var steps = Math.Floor(since.Ticks / (double)Step.Ticks);
                var slot = DateTimeOffset.UnixEpoch + Offset + TimeSpan.FromTicks((long)steps * Step.Ticks);
                // Division in doubles can land a step off on very large tick counts; settle it exactly.
                while (slot > at) slot -= Step;
                while (slot + Step <= at) slot += Step;
                return slot;
            }

            var local = TimeZoneInfo.ConvertTime(at, Zone).Date;
            for (var day = 0; day <= 8; day++)
            {
                var date = local.AddDays(-day);
                if (Days!.Contains(date.DayOfWeek) && Instant(date) is var slot && slot <= at)
                {
                    return slot;
                }
            }

            throw new InvalidOperationException("A weekly recurrence always has a slot within eight days.");
        }

        /// <summary>The first slot strictly after <paramref name="at"/>.</summary>
        public DateTimeOffset After(DateTimeOffset at)
        {
            if (Stepped)
            {
                return AtOrBefore(at) + Step;
            }

            var local = TimeZoneInfo.ConvertTime(at, Zone).Date;
            for (var day = 0; day <= 8; day++)
            {
                var date = local.AddDays(day);
                if (Days!.Contains(date.DayOfWeek) && Instant(date) is var slot && slot > at)
                {
                    return slot;
                }
            }

            throw new InvalidOperationException("A weekly recurrence always has a slot within eight days.");
        }

        /// <summary>The instant the time of day falls on <paramref name="date"/> in the zone. A time the clocks
        /// skip moves on to the first time that exists; a time that happens twice takes the first.</summary>
        private DateTimeOffset Instant(DateTime date)
        {
            var local = DateTime.SpecifyKind(date + TimeOfDay, DateTimeKind.Unspecified);
            while (Zone.IsInvalidTime(local))
            {
                local = local.AddMinutes(1);
            }

            var offset = Zone.IsAmbiguousTime(local) ? Zone.GetAmbiguousTimeOffsets(local).Max() : Zone.GetUtcOffset(local);
            return new DateTimeOffset(local, offset).ToUniversalTime();
        }

        public static bool TryParse(string? text, out Recurrence recurrence, out string problem)
        {
            recurrence = null!;
            problem = "";
            var shape = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            if (shape.Length == 0)
            {
                problem = "A recurrence is required — " + Example + ".";
                return false;
            }

            if (EveryShape().Match(shape) is { Success: true } every)
            {
                var count = every.Groups[1].Success ? int.Parse(every.Groups[1].Value, CultureInfo.InvariantCulture) : 1;
                var unit = char.ToLowerInvariant(every.Groups[2].Value[0]) switch
                {
                    'm' => TimeSpan.FromMinutes(1),
                    'h' => TimeSpan.FromHours(1),
                    _ => TimeSpan.FromDays(1),
                };
                if (count is < 1 or > 100_000)
                {
                    problem = $"\"{shape}\" steps by {count}; a step is at least 1.";
                    return false;
                }

                recurrence = new Recurrence(unit * count, TimeSpan.Zero, TimeSpan.Zero, null, TimeZoneInfo.Utc);
                return true;
            }

            if (HourlyShape().Match(shape) is { Success: true } hourly)
            {
                var minute = hourly.Groups[1].Success ? int.Parse(hourly.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                if (minute > 59)
                {
                    problem = $"\"{shape}\" names minute {minute}; an hour has minutes 0 to 59.";
                    return false;
                }

                recurrence = new Recurrence(TimeSpan.FromHours(1), TimeSpan.FromMinutes(minute), TimeSpan.Zero, null, TimeZoneInfo.Utc);
                return true;
            }

            Match calendar;
            IReadOnlySet<DayOfWeek> days;
            if ((calendar = DailyShape().Match(shape)).Success)
            {
                days = Week.ToHashSet();
            }
            else if ((calendar = WeeklyShape().Match(shape)).Success)
            {
                var named = new HashSet<DayOfWeek>();
                foreach (var word in calendar.Groups[1].Value.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Day(word) is not { } day)
                    {
                        problem = $"\"{word}\" is not a day of the week — use Mon, Tue, Wed, Thu, Fri, Sat or Sun.";
                        return false;
                    }

                    named.Add(day);
                }

                days = named;
            }
            else
            {
                problem = $"\"{shape}\" is not a recurrence the scheduler reads — {Example}.";
                return false;
            }

            var at = calendar.Groups.Count - 1;
            var hour = int.Parse(calendar.Groups[at - 2].Value, CultureInfo.InvariantCulture);
            var min = int.Parse(calendar.Groups[at - 1].Value, CultureInfo.InvariantCulture);
            if (hour > 23 || min > 59)
            {
                problem = $"\"{calendar.Groups[at - 2].Value}:{calendar.Groups[at - 1].Value}\" is not a time of day — use 00:00 to 23:59.";
                return false;
            }

            if (ZoneNamed(calendar.Groups[at].Success ? calendar.Groups[at].Value : "UTC") is not { } zone)
            {
                problem = $"\"{calendar.Groups[at].Value}\" is not a time zone — use UTC or a zone id such as Europe/London.";
                return false;
            }

            recurrence = new Recurrence(TimeSpan.Zero, TimeSpan.Zero, new TimeSpan(hour, min, 0), days, zone);
            return true;
        }

        private static DayOfWeek? Day(string word)
        {
            foreach (var day in Week)
            {
                var name = day.ToString();
                if (word.Length >= 2 && name.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                {
                    return day;
                }
            }

            return null;
        }

        private static TimeZoneInfo? ZoneNamed(string name)
        {
            if (name.Equals("UTC", StringComparison.OrdinalIgnoreCase) || name.Equals("Z", StringComparison.OrdinalIgnoreCase)
                || name.Equals("GMT", StringComparison.OrdinalIgnoreCase))
            {
                return TimeZoneInfo.Utc;
            }

            return TimeZoneInfo.TryFindSystemTimeZoneById(name, out var zone) ? zone : null;
        }
    }
}
