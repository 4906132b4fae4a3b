using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Read access to the contacts. The consuming program supplies the implementation.
/// </summary>
public interface IContactDirectory
{
    /// <summary>Lists the contacts for one organization.</summary>
    Task<IReadOnlyList<ContactRecord>> ForOrganizationAsync(string organizationId, CancellationToken ct = default);

    /// <summary>Loads one contact by id, or <c>null</c> when no such contact exists.</summary>
    Task<ContactRecord?> ByIdAsync(string id, CancellationToken ct = default);

    /// <summary>Lists every contact across every organization.</summary>
    Task<IReadOnlyList<ContactRecord>> AllAsync(CancellationToken ct = default);
}
