namespace Ixrito.Drayage.Application;

/// <summary>
/// A truck route. One <see cref="RouteId"/> may carry several records, one per designation /
/// hazmat-class combination. A record's severity follows its designation.
/// </summary>
public sealed record HazmatRoute(
    string Id,
    string RouteId,
    HazmatDesignation Designation,
    IReadOnlyList<string> Classes,
    string? RouteName,
    string? RestrictionText,
    string Jurisdiction,
    Ixrito.Application.GeoBounds Bounds,
    string GeometryJson) : IRoadLayerRecord
{
    public const string Kind = "hazmat";

    /// <summary>
    /// An empty Classes list maps to null so Fields drops that row instead of showing a blank. The
    /// label falls back to the route id only when RouteName is null; an empty name is kept.
    /// </summary>
    public RoadFeature Feature => new(
        Id,
        Kind,
        RouteName ?? "Hazmat route " + RouteId,
        LowBridge.Fields(
            ("Designation", Designation.ToString().ToLowerInvariant(), false),
            ("Classes", Classes.Count == 0 ? null : string.Join(", ", Classes), true),
            ("Jurisdiction", Jurisdiction, false)),
        Severity,
        Bounds,
        GeometryJson);

    /// <summary>
    /// Only a <see cref="HazmatDesignation.Restricted"/> designation fails; every other
    /// designation carries no severity.
    /// </summary>
    public RoadSeverity Severity =>
        Designation == HazmatDesignation.Restricted ? RoadSeverity.Fail : RoadSeverity.None;
}
