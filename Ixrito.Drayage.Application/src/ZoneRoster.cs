namespace Ixrito.Drayage.Application;

/// <summary>
/// One service region: a how‑far‑out ring in Leg 1, a named block in Leg 2, or the country‑level Fallback.
/// </summary>
public sealed record Zone(
    string Id,
    string Name,
    ZoneKind Kind = ZoneKind.Zone,
    string? LinkedPlaceId = null,
    DateOnly? Created = null,
    string Basis = "")
{
    public bool IsFallback => Kind == ZoneKind.Fallback;
}

/// <summary>
/// One code → zone, with its validity window. ValidTo is null while the code is open.
/// </summary>
public sealed record ZoneMembership(string ZoneId, string PostalCode, DateOnly ValidFrom, DateOnly? ValidTo = null)
{
    public bool IsOpen => ValidTo is null;

    /// <summary>
    /// ValidTo is exclusive: a window from 1 Mar to 1 Apr covers 31 Mar but not 1 Apr. An open
    /// window covers every date from ValidFrom on.
    /// </summary>
    public bool Covers(DateOnly date) => ValidFrom <= date && (ValidTo is null || date < ValidTo.Value);

    /// <summary>
    /// An open end counts as DateOnly.MaxValue. Since ends are exclusive, a window ending 1 Apr and
    /// one starting 1 Apr do not overlap.
    /// </summary>
    public bool Overlaps(ZoneMembership other)
        => ValidFrom < (other.ValidTo ?? DateOnly.MaxValue) && other.ValidFrom < (ValidTo ?? DateOnly.MaxValue);
}

/// <summary>A zone with the codes it holds and its lane richness.</summary>
public sealed record ZoneRow(Zone Zone, IReadOnlyList<ZoneMembership> Codes, int Lanes)
{
    public int OpenCodes => Codes.Count;
}

/// <summary>
/// Zone roster, the number of held codes, and the codes found in more than one zone.
/// </summary>
public sealed record ZoneListing(
    IReadOnlyList<ZoneRow> Rows,
    int HeldCodes,
    IReadOnlyList<string> OverlappingCodes);
