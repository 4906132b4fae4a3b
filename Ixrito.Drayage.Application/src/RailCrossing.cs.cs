using Ixrito.Application;

namespace Ixrito.Drayage.Application;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>
/// A public highway-rail grade crossing: the places a closed gate, an out-of-
/// service crossing signal or a queued freight train interrupts a drayage
/// move.
/// </summary>
public sealed record RailCrossing(
    string Id,
    string CrossingId,
    bool Open,
    bool? Public,
    string? WarningDevice,
    string? Railroad,
    string? Street,
    GeoBounds Bounds,
    string GeometryJson) : IRoadLayerRecord
{
    /// <summary><see cref="RoadFeatures.RailCrossing"/>.</summary>
    public const string Kind = "rail_crossing";

    /// <inheritdoc />
    public RoadFeature Feature => new(
        Id, Kind,
        Label: Street ?? "Crossing " + CrossingId,
        Fields: LowBridge.Fields(
            ("Status", Open ? "open" : "closed", false),
            ("Type", Public is null ? null : (bool)Public ? "public" : "private", false),
            ("Warning", WarningDevice, false),
            ("Railroad", Railroad, false),
            ("Crossing", CrossingId, true)),
        Severity: RoadSeverity.None,
        Bounds: Bounds,
        GeometryJson: GeometryJson);
}
