namespace Ixrito;

/// <summary>A footprint extruded into a prism of uniform height.</summary>
public sealed record StreetBuilding(
    string Id,
    IReadOnlyList<GeoPoint> Ring,
    double? HeightMetres,
    string? Label = null);
