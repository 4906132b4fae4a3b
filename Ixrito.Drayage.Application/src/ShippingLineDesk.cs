using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

/// <summary>
/// A shipping line as the desk enters it — the organisation behind it or
/// the name of a new one, its SCAC, the desk contact and its per diem
/// schedule.
/// </summary>
/// <remarks>Shelf 403.1 – Shipping line file maintenance.</remarks>
public sealed record ShippingLineDraft(
    string OrganizationId,
    string NewOrganizationName,
    string Scac,
    string DeskContactId = "",
    bool IsNew = true,
    PerDiemSchedule? PerDiem = null);

/// <remarks>
/// A terminal attached to a shipping line.
/// </remarks>
public sealed record LinkedTerminal(
    string TerminalId,
    string Name,
    string Firms,
    string Port);

/// <summary>
/// A shipping line could not leave the desk because of a conflict; the
/// conflict is carried along so the caller decides (403.1).
/// </summary>
public sealed class ShippingLineConflictException(ShippingLineConflict conflict)
    : InvalidOperationException(conflict.Message)
{
    /// <summary>
    /// Kept as the object, not just its text, so the caller can decide from the conflict itself;
    /// the exception message is the conflict's Message.
    /// </summary>
    public ShippingLineConflict Conflict { get; } = conflict;
}
