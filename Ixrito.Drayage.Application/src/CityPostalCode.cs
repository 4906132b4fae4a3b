namespace Ixrito.Drayage.Application;

/// <summary>
/// One row of the postal-code directory: the five-digit ZCTA and the city it crosswalks to.
/// </summary>
public sealed record CityPostalCode(
    string Country,
    string PostalCode,
    string State,
    string City,
    string? CityLsad = null,
    string? PlaceGeoid = null,
    bool? IsCdp = null,
    string Method = "",
    double? OverlapPct = null,
    string Edition = "");
