namespace Ixrito.Drayage.Application;

/// <summary>
/// A place the drayage estimate knows the coordinates of.
/// </summary>
/// <param name="Latitude">Decimal degrees, north positive.</param>
/// <param name="Longitude">Decimal degrees, east positive.</param>
public sealed record CityLocation(string PlaceGeoid, string Name, string State, double Latitude, double Longitude, bool IsCdp);

/// <summary>
/// A port's pin on the map, together with how its point was placed.
/// </summary>
public sealed record PortPin(
    string Locode,
    string Name,
    double Latitude,
    double Longitude,
    string? PlacedBy = PortPin.ByTerminals)
{
    /// <summary>The port's own terminal clusters made this point.</summary>
    public const string ByTerminals = "terminals";

    /// <summary>
    /// The point is the port's UN/LOCODE coordinates, which are a locality and not the
    /// terminal.
    /// </summary>
    public const string ByLocode = "locode";

    /// <summary>
    /// The point is the port's city's point, not the port's.
    /// </summary>
    public const string ByCity = "city";

    /// <summary>
    /// A line a consumer may show when the pin is not where the port is; <c>null</c> when it
    /// is.
    /// </summary>
    public string? Caveat => PlacedBy switch
    {
        ByLocode => "placed by its UN/LOCODE point (the locality, about a kilometre)",
        ByCity => "placed by its city's point, not the port",
        _ => null,
    };
}
