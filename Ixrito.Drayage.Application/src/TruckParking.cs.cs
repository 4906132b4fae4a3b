using System.Globalization;
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>
/// A truck parking stop along a highway.
/// </summary>
public sealed record TruckParking(
    string Id,
    string? Name,
    string? HighwayRoute,
    string? MilePost,
    int? Spaces,
    GeoBounds Bounds,
    string GeometryJson) : IRoadLayerRecord
{
    /// <summary><see cref="RoadFeatures.TruckParking"/>.</summary>
    public const string Kind = "truck_parking";

    /// <inheritdoc />
    public RoadFeature Feature => new(
        Id, Kind,
        Label: Name ?? HighwayRoute ?? "Truck parking",
        Fields: LowBridge.Fields(
            ("Spaces", Spaces?.ToString(CultureInfo.InvariantCulture), false),
            ("Highway", HighwayRoute, false),
            ("Mile post", MilePost, false)),
        Severity: RoadSeverity.None,
        Bounds: Bounds,
        GeometryJson: GeometryJson);
}
