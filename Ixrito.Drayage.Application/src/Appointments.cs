using System.Globalization;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The slot grid. Terminal-style: each terminal has its own gate hours, hence its own 2 h windows.
/// Pure arithmetic on what the terminal already said — no second source of truth.
/// </summary>
public static class Appointments
{
    public const int WindowHours = 2;

    /// <summary>2-hour window starts across a gate's day, from the terminal's own hours ("04:00–20:00" → 04,06,…,18).</summary>
    public static IReadOnlyList<TimeOnly> WindowsFor(string gate)
    {
        // An unreadable gate gets the fixed 06–14 fallback grid, not an empty one.
        if (ParseGate(gate) is not var (open, close)) return Windows;
        var openMin = open.Hour * 60 + open.Minute;
        var closeMin = close.Hour * 60 + close.Minute;
        var starts = new List<TimeOnly>();
        // Starts sit on even hours from midnight, and the whole window must fit inside the gate.
        // For example "05:30–19:00" gives 06 to 16, since 18–20 runs past close.
        for (var h = 0; h + WindowHours <= 24; h += WindowHours)
            if (h * 60 >= openMin && (h + WindowHours) * 60 <= closeMin)
                starts.Add(new TimeOnly(h, 0));
        // This can be empty, and then the terminal has no slots at all. For example "07:00–08:30"
        // holds no aligned 2 h window.
        return starts;
    }

    /// <summary>"04:00–20:00" / "04:00-20:00" → (04:00, 20:00); null if it isn't a gate.</summary>
    public static (TimeOnly Open, TimeOnly Close)? ParseGate(string? gate)
    {
        // A null gate, or one without a dash, fails to parse. Gates crossing midnight fail the
        // close > open check.
        var parts = (gate ?? "").Split(['–', '-', '—'], 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2
            && TimeOnly.TryParseExact(parts[0], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var open)
            && TimeOnly.TryParseExact(parts[1], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var close)
            && close > open
                ? (open, close)
                : null;
    }

    /// <summary>
    /// For example 18:00 gives "18:00–20:00".
    /// </summary>
    public static string WindowLabel(TimeOnly start) =>
        $"{start.ToString("HH:mm", CultureInfo.InvariantCulture)}–{start.AddHours(WindowHours).ToString("HH:mm", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Kinds not listed show their enum name.
    /// </summary>
    public static string Label(AppointmentKind kind) => kind switch
    {
        AppointmentKind.ImportPickup => "Import pickup",
        AppointmentKind.EmptyReturn => "Empty return",
        _ => kind.ToString(),
    };

    /// <summary>The 5 fallback slots, in clock order, for terminals that said nothing.</summary>
    public static IReadOnlyList<TimeOnly> Windows { get; } = [
        new(06, 0), new(08, 0), new(10, 0), new(12, 0), new(14, 0)
    ];
}
