
namespace Ixrito.Drayage.Application;

/// <summary>
///     A tariff: a contract of rates, owned either by "us" — the standard, organisation-wide one —
///     or by a trucking <c>Organization</c> we hauled for. A tariff carries one
///     <see cref="TariffDirection" /> and one <see cref="TariffStatus" />.
/// </summary>
/// <param name="PartyOrganizationId">
///     The trucking organisation that owns it, or <c>null</c> for the standard tariff — "us."
/// </param>
public sealed record Tariff(
    string Id,
    TariffDirection Direction,
    string? PartyOrganizationId = null,
    string Market = "",
    string Note = "",
    DateOnly? From = null,
    DateOnly? To = null,
    TariffStatus Status = TariffStatus.Active,
    DateTimeOffset? ChangedAt = null)
{
    /// <summary>True of the standard tariff — "us," and so the organisation-wide one.</summary>
    public bool IsStandard => string.IsNullOrEmpty(PartyOrganizationId);
}

/// <summary>
///     A tariff could not be created because its identifier is already taken.
/// </summary>
public sealed class TariffIdTakenException(string id)
    : Exception($"The tariff id '{id}' is already taken.")
{
    /// <summary>The identifier that is in use.</summary>
    public string Id { get; } = id;
}

/// <summary>A rate could not be added because its identifier is already taken.</summary>
public sealed class RateIdTakenException(string id)
    : Exception($"The rate id '{id}' is already taken.")
{
    /// <summary>The identifier that is in use.</summary>
    public string Id { get; } = id;
}

/// <summary>
///     The outcome of saving one rate: the stored rate, or — with <see cref="Stored" /> false —
///     a <see cref="Refusal" /> explaining why the rate was left unstored.
/// </summary>
public sealed record RateSaved(Rate? Rate, string? Refusal = null)
{
    /// <summary>Whether the rate was stored.</summary>
    public bool Stored => Rate is not null;
}

/// <summary>
///     Where a charge in a <see cref="RateQuery" />'s route happens: a site, a terminal, a port,
///     a zone, or simply a city and state. Only the fields the place is known by are set;
///     <see cref="Zones" /> lists the delivering site's zones, which sit beneath it.
/// </summary>
/// <param name="Zones">Zone ids beneath the place (a site's zones) — matched, like the zone itself, against a rate's named Zone parts.</param>
public sealed record RatePlace(
    string SiteId = "",
    string TerminalId = "",
    string PortLocode = "",
    string ZoneId = "",
    string City = "",
    string State = "",
    string PostalCode = "",
    IReadOnlyList<string>? Zones = null)
{
    /// <summary>
    ///     True where this place is at a rate's <c>endpoint</c> — the same kind of place, with
    ///     the same identity. A zone matches a rate part naming it, or one of a site's zones;
    ///     identities are compared trimmed and case-insensitively.
    /// </summary>
    public bool Matches(RateEndpoint end)
    {
        // A null endpoint throws here, before its Type is read.
        ArgumentNullException.ThrowIfNull(end);

        // A City endpoint needs both city and state to match, so a place with a blank State never
        // matches one. Endpoint types not listed here fall to false rather than throwing. For
        // zones, a null Zones list counts as no zones.
        return end.Type switch
        {
            RateEndpointType.Site => Same(SiteId, end.Ref),
            RateEndpointType.Terminal => Same(TerminalId, end.Ref),
            RateEndpointType.Port => Same(PortLocode, end.Ref),
            RateEndpointType.Zone => Same(ZoneId, end.Ref)
                                     || (Zones ?? [])
                                     .Any(z =>
                                          Same(z, end.Ref)),
            RateEndpointType.City => Same(City, end.Ref) && Same(State, end.State),
            _ => false
        };
    }

    /// <summary>
    /// A blank field on this place never matches, even against a blank endpoint reference, so an
    /// unset field cannot pair up with an empty Ref. For example, " usnyc" matches "USNYC", but ""
    /// against "" does not.
    /// </summary>
    private static bool Same(string mine, string theirs) =>
        mine.Trim().Length > 0 &&
        string.Equals(mine.Trim(), theirs.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>A what-is-this-worth query: a route, at one time, with one charge.</summary>
/// <param name="ChargeCode">The charge asked about.</param>
/// <param name="CustomerOrganizationId">The customer organisation (the rate's <c>party</c>), or <c>null</c> for a standard rate.</param>
/// <param name="Date">The effective date the rate limits are judged at.</param>
/// <param name="Equipment">The move's equipment, or empty for "any".</param>
/// <param name="Miles">The mileage the plan worked out.</param>
public sealed record RateQuery(
    RatePlace Origin,
    RatePlace Destination,
    string ChargeCode,
    string? CustomerOrganizationId,
    DateOnly Date,
    string Equipment = "",
    decimal? Miles = null);
