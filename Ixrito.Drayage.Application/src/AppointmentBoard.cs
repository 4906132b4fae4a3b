
namespace Ixrito.Drayage.Application;

/// <summary>The day's slot grid: terminals as rows, 2 h windows as columns.</summary>
public sealed record AppointmentBoard(
    DateOnly Date,
    IReadOnlyList<Terminal> Terminals,
    IReadOnlyDictionary<(string TerminalId, TimeOnly Window), Appointment> Slots,
    IReadOnlyList<NeedsRow> Needs,
    /// <summary>Refs of booked appointments already sailed without leaving the yard — still recorded, shown spent.</summary>
    IReadOnlySet<string>? Missed = null,
    /// <summary>Each terminal's own slot starts, from its own gate hours. Absent (or missing a terminal) ⇒ the 06–14 fallback grid.</summary>
    IReadOnlyDictionary<string, IReadOnlyList<TimeOnly>>? TerminalWindows = null)
{
    /// <summary>The slot starts this terminal offers. This is a booking tool: hours it closes don't exist.</summary>
    public IReadOnlyList<TimeOnly> WindowsOf(string terminalId) =>
        TerminalWindows?.GetValueOrDefault(terminalId) ?? Appointments.Windows;

    /// <summary>
    /// The union of every terminal's starts, with duplicates removed and sorted by clock. A
    /// terminal may offer only some of these columns.
    /// </summary>
    public IReadOnlyList<TimeOnly> Columns =>
        Terminals.SelectMany(t => WindowsOf(t.Id)).Distinct().Order().ToList();

    /// <summary>
    /// With no Missed set, nothing counts as missed.
    /// </summary>
    public bool IsMissed(Appointment a) => Missed?.Contains(a.Ref) is true;

    /// <summary>
    /// There is at most one appointment per terminal and window. An empty cell gives null.
    /// </summary>
    public Appointment? At(string terminalId, TimeOnly window) =>
        Slots.GetValueOrDefault((terminalId, window));
}
