

/*
 * Plain records: rows for the appointment board's Needs list, and confirmed bookings with their
 * trip.
 */
namespace Ixrito.Drayage.Application;

public sealed record NeedsRow(Container Container, string Terminal, string Line, bool LastFreeDayDue);

public sealed record AppointmentConfirmed(Appointment Appointment, Container Container, Trip Trip, string Refusal);
