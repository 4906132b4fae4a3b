using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage.Accounting;

/// <summary>The drayage contact directory over Accounting's contact persons and their links.</summary>
public sealed class AccountingContacts(ContactService contacts) : IContactDirectory
{
    public async Task<IReadOnlyList<ContactRecord>> ForOrganizationAsync(string organizationId, CancellationToken ct = default) =>
        [.. (await contacts.ForOrganizationAsync(organizationId, ct).ConfigureAwait(false)).Select(Record)];

    /// <summary>The contact, or null when Accounting holds none under that id.</summary>
    public async Task<ContactRecord?> ByIdAsync(string id, CancellationToken ct = default)
    {
        try
        {
            return await contacts.OpenAsync(id, ct).ConfigureAwait(false) is { } detail ? Record(detail) : null;
        }
        catch (KeyNotFoundException)
        {
            // The book says "no such contact" by throwing.
            return null;
        }
    }

    public async Task<IReadOnlyList<ContactRecord>> AllAsync(CancellationToken ct = default) =>
        [.. (await contacts.WithLinksAsync(ct).ConfigureAwait(false)).Select(Record)];

    private static ContactRecord Record(ContactDetail detail) => new(
        new ContactSummary(detail.Contact.Id, detail.Contact.Name, detail.Contact.Email, detail.Contact.Phone,
            detail.Contact.IsArchived),
        [.. detail.Links.Select(l => new ContactAffiliation(l.OrganizationId, l.OrganizationName, l.Role, l.IsPrimary))]);
}
