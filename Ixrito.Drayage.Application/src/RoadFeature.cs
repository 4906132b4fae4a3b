namespace Ixrito.Drayage.Application;

/// <summary>
/// A feature rendered on the map, carrying the attributes the overlay panel shows.
/// </summary>
public sealed record RoadFeature(
    string Id,
    string Kind,
    string Label,
    IReadOnlyList<RoadFeatureField> Fields,
    RoadSeverity Severity,
    Ixrito.Application.GeoBounds Bounds,
    string GeometryJson);
