using Ixrito.Accounting.Application.Parties;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage.Accounting;

/// <summary>The drayage site picker's source: Accounting's organization sites.</summary>
public sealed class AccountingSites(OrganizationService organizations) : ISiteDirectory
{
    /// <summary>Primary first, then by name, as Accounting orders them; retired ones only when asked.</summary>
    public async Task<IReadOnlyList<SiteSummary>> ForOrganizationAsync(
        string organizationId, bool includeRetired = false, CancellationToken ct = default) =>
        [.. (await organizations.SitesAsync(organizationId, includeRetired ? PartyShown.All : PartyShown.Active, ct)
                .ConfigureAwait(false))
            .Select(s => new SiteSummary(s.Id, s.OrganizationId, s.Name, s.Line1, s.City, s.State, s.PostalCode,
                s.Country, s.IsPrimary, s.IsRetired))];
}
