/*
 * Immutable organization summary carrying status, address, roles and optional trading, tax and
 * phone details, with a derived vendor check.
 */
using System.Linq;
using System.Collections.Generic;

namespace Ixrito.Drayage.Application;

public sealed record OrganizationSummary(string Id, string Name, OrganizationStatus Status,
    OrganizationAddress Address, IReadOnlyList<OrganizationRole> Roles,
    string? TradingName = null, string? TaxId = null, string? Phone = null)
{
    /// <summary>
    /// True when any entry in Roles equals Vendor; duplicate entries change nothing.
    /// </summary>
    public bool IsVendor => Roles.Contains(OrganizationRole.Vendor);
}
