namespace Ixrito.Drayage.Application;

/// <summary>
/// Writes into the shell's vendor registry. Deliberately separate from the
/// read side, which the drayage business may consult to decide what the
/// setting has turned on.
/// </summary>
public interface IOrganizationRegistrar
{
    /// <summary>A new, active organization. Made here because the drayage
    /// setting is where vendors are managed.</summary>
    Task<OrganizationSummary> CreateAsync(string registeredName, CancellationToken ct = default);

    /// <summary>Makes an active organization a vendor of the drayage domain.</summary>
    Task<VendorEnabled> EnableVendorAsync(string organizationId, CancellationToken ct = default);
}
