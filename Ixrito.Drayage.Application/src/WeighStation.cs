/*
 * Represents a weigh station or enforcement site as a road-layer record, turning its fields into a
 * severity-free RoadFeature for display.
 */
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>A weigh station or enforcement site. One sealed record covers both kinds.</summary>
public sealed record WeighStation(string Id, WeighStationKind Kind, string? Name, string? Roadway, string? Direction,
    string? StationType, GeoBounds Bounds, string GeometryJson) : IRoadLayerRecord
{
    public const string FeatureKind = "weigh_station";

    /// <summary>
    /// The title falls back from Name to Roadway to Id. Any kind other than Enforcement is labelled
    /// "weigh-in-motion".
    /// </summary>
    public RoadFeature Feature => new(
        Id, FeatureKind, Name ?? Roadway ?? Id,
        LowBridge.Fields(("Kind", Kind == WeighStationKind.Enforcement ? "enforcement" : "weigh-in-motion", false),
                         ("Roadway", Roadway, false), ("Direction", Direction, false), ("Type", StationType, false)),
        RoadSeverity.None, Bounds, GeometryJson);
}
