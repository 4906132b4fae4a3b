
namespace Ixrito.Drayage.Application;

/// <summary>One requested or booked 2 h slot at a terminal for one container.</summary>
public sealed record Appointment(
    string Ref,
    string TerminalId,
    DateOnly Date,
    TimeOnly Window,
    string ContainerNum,
    AppointmentKind Kind = AppointmentKind.ImportPickup,
    AppointmentStatus Status = AppointmentStatus.Requested,
    DateTimeOffset? ChangedAt = null)
{
    /// <summary>
    /// TimeOnly.AddHours wraps past midnight, so a 22:00 window ends at 00:00, earlier than its
    /// start.
    /// </summary>
    public TimeOnly End => Window.AddHours(Appointments.WindowHours);

    /// <summary>
    /// For example "Import pickup · requested".
    /// </summary>
    public string Note => $"{Appointments.Label(Kind)} · {Status.ToString().ToLowerInvariant()}";
}
