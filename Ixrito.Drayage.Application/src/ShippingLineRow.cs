using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>
/// One steamship line with its anchored organization expanded and its desk
/// contact.
/// </summary>
public sealed record ShippingLineRow(
    ShippingLine Line,
    OrganizationSummary? Organization,
    ContactSummary? DeskContact,
    bool DeskContactStale,
    IReadOnlyList<string> Terminals);
