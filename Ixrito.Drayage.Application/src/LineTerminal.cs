using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

/// <remarks>Shelf 403.2 – what one shipping line says about one terminal.</remarks>
public sealed record LineTerminal(
    string LineOrganizationId,
    string TerminalId,
    string Services = "",
    string Empties = "",
    string FreeTime = "",
    string ChassisPool = "",
    string AppointmentSystem = "",
    bool? DualTransactions = null)
{
    /// <summary>The key — line organisation and terminal (403.2).</summary>
    public string Id => LineOrganizationId + ":" + TerminalId;
}
