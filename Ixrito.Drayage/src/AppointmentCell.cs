/*
 * Pairs an appointment with four buttons, a string value and optional labels.
 */
using Ixrito;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage;

/// <summary>
/// The labels default to null when omitted.
/// </summary>
public sealed record AppointmentCell(
	Appointment Filled,
	Button Request,
	Button Confirm,
	Button Cancel,
	Button Move,
	string Missed,
	Label? Number = null,
	Label? Note = null,
	Label? Reference = null)
{
}
