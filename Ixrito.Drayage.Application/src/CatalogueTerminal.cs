namespace Ixrito.Drayage.Application;

/// <summary>
/// A terminal in the published terminal catalogue.
/// <para>
/// This is read-only reference data the carrier didn't build. The carrier maps the
/// terminals it wants onto its own ports. Each one is identified by <c>Id</c>, which is
/// what a port references when the terminal is adopted. Adopting copies the shared fields
/// below into the carrier's own <see cref="Terminal"/>, so the two stay independent.
/// </para>
/// </summary>
/// <param name="Id">Catalogue-unique handle, e.g. <c>"3.1033"</c>.</param>
/// <param name="Locode">UN/LOCODE of the city the terminal sits in.</param>
/// <param name="Code">Operator's short code, e.g. <c>"SGTPN"</c>.</param>
/// <param name="Name">Terminal name.</param>
/// <param name="Operator">Carrier operating the terminal.</param>
/// <param name="Address">Street address as published, when there is one.</param>
/// <param name="Latitude">WGS 84 latitude in decimal degrees, or <c>null</c> when the catalogue omits coordinates.</param>
/// <param name="Longitude">WGS 84 longitude in decimal degrees, or <c>null</c>.</param>
public sealed record CatalogueTerminal(
    string Id,
    string Locode,
    string Code,
    string Name,
    string Operator,
    string Address = "",
    double? Latitude = null,
    double? Longitude = null);

/// <summary>
/// One page of the terminal catalogue, plus how big the whole catalogue is. The page is
/// all the screen draws; the total is what the shelf says.
/// </summary>
public sealed record CatalogueTerminalPage(IReadOnlyList<CatalogueTerminal> Entries, long Total)
{
    /// <summary>The page shown before anything is searched.</summary>
    public static CatalogueTerminalPage Empty { get; } = new(Array.Empty<CatalogueTerminal>(), 0);
}

/// <summary>
/// The terminal catalogue could not be reached. Thrown so the operator can be told the
/// catalogue path is broken rather than shown "no terminals", which would be wrong.
/// </summary>
public sealed class TerminalCatalogueUnavailableException : Exception
{
    /// <summary>
    /// This is the only constructor, so every instance wraps the failure that caused it. The fixed
    /// message is what the operator reads, and InnerException carries the underlying cause. Because
    /// the failure arrives as its own exception type, a caller can tell a broken catalogue path
    /// apart from an empty CatalogueTerminalPage, which would otherwise read as "no terminals".
    /// </summary>
    public TerminalCatalogueUnavailableException(Exception inner)
        : base("The terminal catalogue could not be reached, so no terminal can be added from it right now.", inner)
    {
    }
}
