/*
 * Maps an organization between its stored form and the domain Organization, converting the
 * embedded address and each role through their own document types in both directions. Status is
 * kept as the enum's name and turned back into the enum with Enum.Parse.
 */
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// An organization, stored as its own document, with its address and roles embedded.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class OrganizationDocument
{
    [BsonId]
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Status { get; set; } = "Active";

    public AddressDocument Address { get; set; } = new();

    public List<PartyRoleDocument> Roles { get; set; } = [];

    public string TradingName { get; set; } = "";

    public string TaxId { get; set; } = "";

    public string Phone { get; set; } = "";

    public string Email { get; set; } = "";

    public Organization ToDomain()
    {
        // Enum.Parse throws if Status holds text that is not a PartyStatus name.
        var org = new Organization(Id, Name, Enum.Parse<PartyStatus>(Status)) { Address = Address.ToDomain() };
        // Each with step yields a modified copy, and the text fields fall back to empty text when
        // stored as null.
        org = org with { Roles = [.. Roles.Select(r => r.ToDomain())] };
        org = org with { TradingName = TradingName ?? "" };
        org = org with { TaxId = TaxId ?? "" };
        org = org with { Phone = Phone ?? "" };
        org = org with { Email = Email ?? "" };
        return org;
    }

    public static OrganizationDocument From(Organization o) => new()
    {
        Id = o.Id,
        Name = o.Name,
        Status = o.Status.ToString(),
        Address = AddressDocument.From(o.Address),
        Roles = [.. o.Roles.Select(PartyRoleDocument.From)],
        TradingName = o.TradingName,
        TaxId = o.TaxId,
        Phone = o.Phone,
        Email = o.Email
    };
}
