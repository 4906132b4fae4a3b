/*
 * Stores one party role as held in OrganizationDocument.Roles, keeping Kind and Status as enum
 * names and Balance as invariant decimal text through Money.
 */
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

[BsonIgnoreExtraElements]
public sealed class PartyRoleDocument
{
    public string Kind { get; set; } = "Customer";

    public bool IsEnabled { get; set; }

    public string Status { get; set; } = "Active";

    public string Terms { get; set; } = "";

    public AddressDocument Address { get; set; } = new();

    public string Balance { get; set; } = "0";

    /// <summary>
    /// Unknown Kind or Status text makes Enum.Parse throw, while unreadable Balance text becomes 0
    /// through Money.Parse; "12.50" reads as 12.50.
    /// </summary>
    public PartyRole ToDomain() => new(Enum.Parse<PartyRoleKind>(Kind), IsEnabled, Enum.Parse<PartyStatus>(Status), Terms, Address.ToDomain(), Money.Parse(Balance));

    public static PartyRoleDocument From(PartyRole r) => new()
    {
        Kind = r.Kind.ToString(),
        IsEnabled = r.IsEnabled,
        Status = r.Status.ToString(),
        Terms = r.Terms,
        Address = AddressDocument.From(r.Address),
        Balance = Money.Write(r.Balance)
    };
}
