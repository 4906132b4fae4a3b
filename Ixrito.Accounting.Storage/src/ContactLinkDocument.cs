/*
 * Converts a contact's organization link between its domain form and its stored form, copying the
 * same four fields each way.
 */
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// The link as it is persisted.
[BsonIgnoreExtraElements]
public sealed class ContactLinkDocument
{
    public string OrganizationId { get; set; } = "";
    public string OrganizationName { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// The flag ContactWrites matches and clears to keep at most one primary contact per
    /// organization.
    /// </summary>
    public bool IsPrimary { get; set; }

    public ContactLink ToDomain() => new(OrganizationId, OrganizationName, Role, IsPrimary);

    public static ContactLinkDocument From(ContactLink l) => new()
    {
        OrganizationId = l.OrganizationId,
        OrganizationName = l.OrganizationName,
        Role = l.Role,
        IsPrimary = l.IsPrimary
    };
}
