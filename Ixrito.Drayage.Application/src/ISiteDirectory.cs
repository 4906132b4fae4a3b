namespace Ixrito.Drayage.Application;

/// <summary>
/// One organization's sites — the page an order's shipper and "deliver to"
/// both read from.
/// </summary>
public interface ISiteDirectory
{
    /// <summary>
    /// Retired sites are left out unless includeRetired asks for them.
    /// </summary>
    Task<IReadOnlyList<SiteSummary>> ForOrganizationAsync(string organizationId, bool includeRetired = false, CancellationToken ct = default);
}
