namespace Ixrito.Accounting.Application.Parties;

/// <summary>A place an organization works from — one of them its primary; a retired one is kept as history.</summary>
public sealed record OrganizationSite(
    string Id,
    string OrganizationId,
    string Name,
    string Line1 = "",
    string City = "",
    string State = "",
    string PostalCode = "",
    string Country = "",
    bool IsPrimary = false,
    bool IsRetired = false);

/// <summary>
/// Each factory sets one member and leaves the other null.
/// </summary>
public sealed record SiteOutcome(OrganizationSite? Saved, string? Refusal)
{
    public static SiteOutcome Of(OrganizationSite saved) => new(saved, null);
    public static SiteOutcome Refused(string why) => new(null, why);
}
