using Ixrito.Accounting.Application.Parties;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage.Accounting;

/// <summary>
/// The drayage organization ports over Accounting's organizations: the read side
/// (<see cref="IOrganizationDirectory"/>) and the registrar that creates organizations and turns
/// the vendor role on (<see cref="IOrganizationRegistrar"/>).
/// </summary>
public sealed class AccountingOrganizations(OrganizationService organizations)
    : IOrganizationDirectory, IOrganizationRegistrar
{
    /// <summary>Every organization, whatever its status.</summary>
    public Task<IReadOnlyList<OrganizationSummary>> AllAsync(CancellationToken ct = default) =>
        Summaries(organizations.RosterAsync("", PartyShown.All, ct));

    public Task<IReadOnlyList<OrganizationSummary>> ByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default) =>
        Summaries(organizations.ByIdsAsync(ids, ct));

    /// <summary>The organization, or null when Accounting holds none under that id.</summary>
    public async Task<OrganizationSummary> ByIdAsync(string id, CancellationToken ct = default) =>
        (await ByIdsAsync([id], ct).ConfigureAwait(false)).FirstOrDefault(o => o.Id == id)!;

    /// <summary>Registers a new, active organization under the name given.</summary>
    public async Task<OrganizationSummary> CreateAsync(string registeredName, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(registeredName);
        var saved = await organizations.SaveAsync(new Organization("", registeredName.Trim(), PartyStatus.Active), ct)
            .ConfigureAwait(false);
        return Summary(saved);
    }

    /// <summary>Turns the vendor role on, then reads the organization back as it now stands.</summary>
    public async Task<VendorEnabled> EnableVendorAsync(string organizationId, CancellationToken ct = default)
    {
        var refusal = await organizations.EnableVendorAsync(organizationId, ct).ConfigureAwait(false);
        var organization = await ByIdAsync(organizationId, ct).ConfigureAwait(false);
        return new VendorEnabled(organization, refusal);
    }

    private static async Task<IReadOnlyList<OrganizationSummary>> Summaries(Task<IReadOnlyList<Organization>> read) =>
        [.. (await read.ConfigureAwait(false)).Select(Summary)];

    /// <summary>Accounting's organization as drayage sees it: the roles it holds are the enabled ones.</summary>
    internal static OrganizationSummary Summary(Organization o) => new(
        o.Id,
        o.Name,
        o.Status == PartyStatus.Active ? OrganizationStatus.Active : OrganizationStatus.Inactive,
        new OrganizationAddress(o.Address.Line1, o.Address.Line2, o.Address.City, o.Address.State,
            o.Address.PostalCode, o.Address.Country),
        [.. o.Roles.Where(r => r.IsEnabled)
            .Select(r => r.Kind == PartyRoleKind.Vendor ? OrganizationRole.Vendor : OrganizationRole.Customer)
            .Distinct()],
        string.IsNullOrEmpty(o.TradingName) ? null : o.TradingName,
        o.TaxId,
        o.Phone);
}
