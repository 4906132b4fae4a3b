/*
 * Outcome of a vendor check: the organization found, if any, plus an optional refusal reason.
 */
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

public sealed record VendorEnabled(OrganizationSummary? Organization, string? Refusal = null)
{
    /// <summary>
    /// Enabled needs no refusal, a present organization and its Vendor role; any refusal makes it
    /// false.
    /// </summary>
    public bool Enabled => Refusal is null && Organization is not null && Organization.IsVendor;
}
