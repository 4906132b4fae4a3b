/*
 * Pairs an appointment with a refusal string in one immutable record with value equality.
 */
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

public sealed record AppointmentRequested(
    Appointment Appointment,
    string Refusal
);
