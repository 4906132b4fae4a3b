/*
 * Maps a party's or role's address to and from the MongoDB document embedded in its owner, copying
 * each of the nine text fields as it stands. BsonIgnoreExtraElements lets a stored element with no
 * matching property be skipped on read instead of failing the read.
 */
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// <summary>The one address a party or role keeps, embedded in the document that owns it.</summary>
[BsonIgnoreExtraElements]
public sealed class AddressDocument
{
    /// <summary>
    /// Every field starts as "", so a stored document that lacks an element reads back empty rather
    /// than null.
    /// </summary>
    public string Line1 { get; set; } = "";
    public string Line2 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Country { get; set; } = "";
    public string Latitude { get; set; } = "";
    public string Longitude { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>A stored null reads back as "".</summary>
    public Address ToDomain() => new(
        Line1 ?? "", Line2 ?? "", City ?? "", State ?? "", PostalCode ?? "",
        Country ?? "", Latitude ?? "", Longitude ?? "", Notes ?? "");

    /// <summary>
    /// A null address is stored as a document with every field "".
    /// </summary>
    public static AddressDocument From(Address? a) => a is null ? new() : new()
    {
        Line1 = a.Line1, Line2 = a.Line2, City = a.City, State = a.State, PostalCode = a.PostalCode,
        Country = a.Country, Latitude = a.Latitude, Longitude = a.Longitude, Notes = a.Notes
    };
}
