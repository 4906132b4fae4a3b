namespace Ixrito.Accounting.Application.Parties;

/// <summary>One person at a counterparty.</summary>
public record Contact(
    string Id,
    string Name,
    string Email,
    string Phone)
{
    /// <summary>
    /// Optional, and empty rather than null when not set at construction.
    /// </summary>
    public string Title { get; init; } = "";

    public string Mobile { get; init; } = "";

    /// <summary>
    /// Set separately; nothing here keeps it equal to a ContactDetail's link count.
    /// </summary>
    public int ActsForCount { get; init; }

    public bool IsArchived { get; init; }
}

/// <summary>The organisation(s) a contact acts for.</summary>
public sealed record ContactLink(string OrganizationId, string OrganizationName, string Role, bool IsPrimary);

/// <summary>A contact with its organisation links.</summary>
public sealed record ContactDetail(Contact Contact, IReadOnlyList<ContactLink> Links);
