/*
 * Maps a contact between its stored form and the domain Contact, embedding the contact's links so
 * that their number, rather than a stored count, supplies ActsForCount when the contact is read
 * back.
 */
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// A contact. What it acts for is its links, embedded as <see cref="ContactLinkDocument"/>s; their
/// count becomes the contact's acts-for count.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class ContactDocument
{
    [BsonId]
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Email { get; set; } = "";

    public string Phone { get; set; } = "";

    public string Title { get; set; } = "";

    public string Mobile { get; set; } = "";

    public List<ContactLinkDocument> Links { get; set; } = [];

    public bool IsArchived { get; set; }

    /// <summary>
    /// Title and Mobile fall back to empty text when stored as null; a contact with two embedded
    /// links reads back with ActsForCount 2.
    /// </summary>
    public Contact ToDomain() => new(Id, Name, Email, Phone)
    {
        Title = Title ?? "",
        Mobile = Mobile ?? "",
        ActsForCount = Links.Count,
        IsArchived = IsArchived
    };

    /// <summary>
    /// Null links give an empty Links list, so such a contact reads back with ActsForCount 0.
    /// </summary>
    public static ContactDocument From(Contact c, IEnumerable<ContactLink>? links = null) => new()
    {
        Id = c.Id,
        Name = c.Name,
        Email = c.Email,
        Phone = c.Phone,
        IsArchived = c.IsArchived,
        Title = c.Title,
        Mobile = c.Mobile,
        Links = [.. (links ?? []).Select(ContactLinkDocument.From)]
    };
}
