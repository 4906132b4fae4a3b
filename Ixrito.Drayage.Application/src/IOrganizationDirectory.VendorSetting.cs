using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The shell's organizations, narrowed to what the drayage vendor setting
/// needs. Deliberately a *different* port from <see cref="ILookupSource"/>.
/// </summary>
public interface IOrganizationDirectory
{
    /// <summary>
    /// Every organization, not only vendors or customers.
    /// </summary>
    Task<IReadOnlyList<OrganizationSummary>> AllAsync(CancellationToken ct = default);

    /// <summary>The named organizations; unknown ids are simply absent.</summary>
    Task<IReadOnlyList<OrganizationSummary>> ByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default);

    /// <summary>
    /// Returns a summary, not a nullable one, unlike ByIdsAsync, which leaves unknown ids out.
    /// </summary>
    Task<OrganizationSummary> ByIdAsync(string id, CancellationToken ct = default);
}
