using Ixrito.Application;

namespace Ixrito.Drayage.Application;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>
/// A segment of the federal primary truck "national network": the recognized
/// surface routes a heavy truck is meant to move on.
/// </summary>
public sealed record TruckNetworkSegment(
    string Id,
    TruckNetworkDesignation Designation,
    string? Route,
    string? LocalName,
    string? DesignationLabel,
    GeoBounds Bounds,
    string GeometryJson) : IRoadLayerRecord
{
    /// <summary><see cref="RoadFeatures.TruckNetwork"/>.</summary>
    public const string Kind = "truck_network";

    /// <inheritdoc />
    public RoadFeature Feature => new(
        Id, Kind,
        Label: Route ?? LocalName ?? Id,
        Fields: LowBridge.Fields(
            ("Network", Designation == TruckNetworkDesignation.NationalNetwork
                ? "national network" : "state reported", false),
            ("Name", LocalName, false),
            ("Basis", DesignationLabel, false)),
        Severity: RoadSeverity.None,
        Bounds: Bounds,
        GeometryJson: GeometryJson);
}
