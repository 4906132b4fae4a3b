using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The outcome of saving a steamship line: the line itself plus, when the name
/// had no registry home yet, the organization the save filed it away in. A null
/// line comes with a refusal.
/// </summary>
public sealed record ShippingLineSaved(
    ShippingLine? Line,
    string? Refusal = null,
    string? CreatedOrganizationId = null)
{
    /// <summary>
    /// Stored depends on Line alone; Refusal and CreatedOrganizationId never change its value.
    /// </summary>
    public bool Stored => Line is not null;
}
