using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage.Application;

// Drayage's fallbacks, and nothing more. They give callers something to bind to when a host
// has not composed the services that own organizations and contacts.
//
// Each one FAULTS ON USE rather than returning an empty list.

/// <summary>
/// The refusal every placeholder service throws. Only ever constructed for a service the host
/// did NOT compose.
/// </summary>
public sealed class AccountingNotComposedException() :
    System.InvalidOperationException(
        "Organizations and contacts live in Accounting, and this host did not compose it. "
            + "Register Accounting's services and call AddDrayageAccounting() from Ixrito.Drayage.Accounting.")
{
    /// <summary>
    /// Returns a faulted task instead of throwing, so the exception surfaces when the caller
    /// awaits, not at the call itself. Each call builds a fresh exception, so no stack trace is
    /// shared between failures.
    /// </summary>
    public static Task<T> Faulted<T>() =>
        Task.FromException<T>(new AccountingNotComposedException());
}

/// <summary>
/// Every lookup faults, even for an empty id list, so a missing Accounting module is never mistaken
/// for "no organizations".
/// </summary>
public sealed class NoOrganizationDirectory : IOrganizationDirectory
{
    public Task<IReadOnlyList<OrganizationSummary>> AllAsync(CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<IReadOnlyList<OrganizationSummary>>();

    public Task<IReadOnlyList<OrganizationSummary>> ByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<IReadOnlyList<OrganizationSummary>>();

    public Task<OrganizationSummary> ByIdAsync(string id, CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<OrganizationSummary>();
}

/// <summary>
/// Creation and vendor enabling fault before anything is recorded, so no partial organization is
/// left behind.
/// </summary>
public sealed class NoOrganizationRegistrar : IOrganizationRegistrar
{
    public Task<OrganizationSummary> CreateAsync(string registeredName, CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<OrganizationSummary>();

    public Task<VendorEnabled> EnableVendorAsync(string organizationId, CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<VendorEnabled>();
}

/// <summary>
/// Every contact lookup faults, so a missing Accounting module is never mistaken for "nobody acts for this
/// organization".
/// </summary>
public sealed class NoContactDirectory : IContactDirectory
{
    public Task<IReadOnlyList<ContactRecord>> ForOrganizationAsync(string organizationId, CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<IReadOnlyList<ContactRecord>>();

    public Task<ContactRecord?> ByIdAsync(string id, CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<ContactRecord?>();

    public Task<IReadOnlyList<ContactRecord>> AllAsync(CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<IReadOnlyList<ContactRecord>>();
}
