/*
 * Maps an organization site to and from its document in the MongoDB collection, field by field, in
 * both directions. The site's id becomes the document's _id. Text fields stored as null become ""
 * on the way out.
 */
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// <summary>Collection <c>organizationSites</c>: one document per site, keyed by its own id.</summary>
[BsonIgnoreExtraElements]
public sealed class SiteDocument
{
    /// <summary>
    /// Stored as the document's _id, so each site id names at most one document in the collection.
    /// </summary>
    [BsonId] public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Line1 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Country { get; set; } = "";
    public bool IsPrimary { get; set; }
    public bool IsRetired { get; set; }

    /// <summary>
    /// Id and OrganizationId pass through as stored. The other text fields turn a stored null into
    /// "".
    /// </summary>
    public OrganizationSite ToDomain() => new(
        Id, OrganizationId, Name ?? "", Line1 ?? "", City ?? "", State ?? "", PostalCode ?? "",
        Country ?? "", IsPrimary, IsRetired);

    public static SiteDocument From(OrganizationSite s) => new()
    {
        Id = s.Id, OrganizationId = s.OrganizationId, Name = s.Name, Line1 = s.Line1, City = s.City,
        State = s.State, PostalCode = s.PostalCode, Country = s.Country, IsPrimary = s.IsPrimary,
        IsRetired = s.IsRetired
    };
}
