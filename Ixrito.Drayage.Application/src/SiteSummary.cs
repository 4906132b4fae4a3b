using System.Linq;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The picker's projection of a <c>Site</c>: just enough to let the user
/// recognise the row — name plus the city/state from the structured address.
/// Carries no service profile, instructions, or contacts; this stays a thin read.
/// </summary>
public sealed record SiteSummary(
    string Id,
    string OrganizationId,
    string Name,
    string Line1 = "",
    string City = "",
    string State = "",
    string PostalCode = "",
    string Country = "",
    bool IsPrimary = false,
    bool IsRetired = false)
{
    /// <summary>
    /// "<c>Name · City, STATE</c>" — the line shown in a site picker. Falls
    /// back to whichever address components are present.
    /// </summary>
    public string Label => (City, State) switch
    {
        ("", "") => Name,
        ("", _) => $"{Name} · {State}",
        (_, "") => $"{Name} · {City}",
        _ => $"{Name} · {City}, {State}",
    };
}
