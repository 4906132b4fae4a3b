/*
 * Reads road features one collection at a time through an IRoadRows source, drops rows without
 * usable geometry, and turns each row's parsed properties into a domain record through a
 * RoadLayerMapping function. A mapper that returns null removes its row from the layer. A mapper
 * that meets an unrecognised vocabulary value throws InvalidDataException, which fails the whole
 * viewport query. The field lists passed with each collection must name every property its mapper
 * reads, or those values come back absent.
 */
using Ixrito.Application;
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson;

namespace Ixrito.Drayage.Storage;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>
/// One class where six layer contracts are implemented: bridge clearance, hazmat routing,
/// truck network, rail crossings, truck parking, and weigh and enforcement stations, whose two
/// sources merge here. They all read the road vocabulary and differ only in collection,
/// contract, fields and mapping, so one implementation carries that shared mechanism once
/// instead of carrying six passthroughs.
/// </summary>
internal sealed class MongoRoadLayers(IRoadRows rows) :
    ILowBridgeLayer, IHazmatRouteLayer, ITruckNetworkLayer, IRailCrossingLayer,
    ITruckParkingLayer, IWeighStationLayer
{
    /// <summary>
    /// Lets callers supply only the geometry tile store; TileRoadRows parses each feature's
    /// properties into the RoadRow documents the mappers read.
    /// </summary>
    public MongoRoadLayers(IGeometryTiles tiles) : this(new TileRoadRows(tiles)) { }

    /// <summary>
    /// RoadLayerMapping.Bridge returns null for many rows, so the bridge layer is usually smaller
    /// than what the collection returns for the viewport.
    /// </summary>
    async Task<IReadOnlyList<LowBridge>> IRoadLayer<LowBridge>.InViewportAsync(
        GeoBounds viewport, int zoom, CancellationToken ct) =>
        Map(
            await rows.InViewportAsync("road_fhwa_nbi", viewport, zoom, RoadLayerMapping.BridgeFields, ct)
                .ConfigureAwait(false),
            RoadLayerMapping.Bridge);

    /// <summary>
    /// A designation outside the three known values throws out of this call, so one bad row fails
    /// the whole hazmat layer rather than being skipped.
    /// </summary>
    async Task<IReadOnlyList<HazmatRoute>> IRoadLayer<HazmatRoute>.InViewportAsync(
        GeoBounds viewport, int zoom, CancellationToken ct) =>
        Map(
            await rows.InViewportAsync("road_fmcsa_hazmat_route", viewport, zoom, RoadLayerMapping.HazmatFields, ct)
                .ConfigureAwait(false),
            RoadLayerMapping.Hazmat);

    async Task<IReadOnlyList<TruckNetworkSegment>> IRoadLayer<TruckNetworkSegment>.InViewportAsync(
        GeoBounds viewport, int zoom, CancellationToken ct) =>
        Map(
            await rows.InViewportAsync("road_fmcsa_national_network", viewport, zoom, RoadLayerMapping.NetworkFields, ct)
                .ConfigureAwait(false),
            RoadLayerMapping.Network);

    async Task<IReadOnlyList<RailCrossing>> IRoadLayer<RailCrossing>.InViewportAsync(
        GeoBounds viewport, int zoom, CancellationToken ct) =>
        Map(
            await rows.InViewportAsync("road_fra_crossing", viewport, zoom, RoadLayerMapping.CrossingFields, ct)
                .ConfigureAwait(false),
            RoadLayerMapping.Crossing);

    async Task<IReadOnlyList<TruckParking>> IRoadLayer<TruckParking>.InViewportAsync(
        GeoBounds viewport, int zoom, CancellationToken ct) =>
        Map(
            await rows.InViewportAsync("road_ntad_truck_parking", viewport, zoom, RoadLayerMapping.ParkingFields, ct)
                .ConfigureAwait(false),
            RoadLayerMapping.Parking);

    async Task<IReadOnlyList<WeighStation>> IRoadLayer<WeighStation>.InViewportAsync(
        GeoBounds viewport, int zoom, CancellationToken ct)
    {
        // Both sources fetch in parallel and merge, WIM stations first, then enforcement
        // stations, each tagged with its kind.
        var wim =
            rows.InViewportAsync("road_ntad_weigh_station", viewport, zoom, RoadLayerMapping.WimFields, ct);
        var fdot =
            rows.InViewportAsync("road_fdot_weigh_station", viewport, zoom, RoadLayerMapping.EnforcementFields, ct);
        // Both queries are started before either is awaited. Awaiting WhenAll first means a fault
        // in either source surfaces here, and the later awaits only read results that are already
        // complete.
        await Task.WhenAll(wim, fdot).ConfigureAwait(false);
        return
        [
            .. Map(await wim.ConfigureAwait(false), RoadLayerMapping.Wim),
            .. Map(await fdot.ConfigureAwait(false), RoadLayerMapping.Enforcement),
        ];
    }

    /// <summary>
    /// Rows are filtered for geometry before mapping, so no mapper is handed an empty geometry.
    /// OfType&lt;T&gt; then discards the nulls that mappers return for rejected rows. Source order
    /// is kept.
    /// </summary>
    private static IReadOnlyList<T> Map<T>(
        IReadOnlyList<RoadRow> found, Func<RoadRow, T> map)
        where T : class =>
        found.Where(r => RoadLayerMapping.HasGeometry(r.Geometry))
            .Select(map)
            .OfType<T>()
            .ToList();
}

internal static class RoadLayerMapping
{
    /// <summary>
    /// These lists are passed to the tile store with each query, and every name a mapper reads must
    /// appear in its list.
    /// </summary>
    public static readonly IReadOnlyList<string> BridgeFields =
    [
        "structure_number", "route_prefix", "route_number", "feature_intersected",
        "facility_carried", "min_vert_clear_under_ft", "under_reference",
        "posting_status", "posting_status_label",
    ];
    public static readonly IReadOnlyList<string> HazmatFields =
        ["route_id", "designation", "hazmat_classes", "route_name", "restriction_text", "jurisdiction"];
    public static readonly IReadOnlyList<string> NetworkFields =
        ["designation", "route", "local_name", "nn_label"];
    public static readonly IReadOnlyList<string> CrossingFields =
        ["crossing_id", "status", "crossing_type", "warning_device", "railroad", "street"];
    public static readonly IReadOnlyList<string> ParkingFields =
        ["highway_route", "mile_post", "truck_spaces"];
    public static readonly IReadOnlyList<string> WimFields = ["station_id", "functional_class"];
    public static readonly IReadOnlyList<string> EnforcementFields = ["roadway", "direction", "station_type"];

    /// <summary>
    /// Keeps only bridges over a highway (under_reference exactly "highway" after trimming) that
    /// have a numeric clearance which Clearance.Grade rates above RoadSeverity.None.
    /// </summary>
    public static LowBridge? Bridge(RoadRow row)
    {
        var d = row.Fields;
        if (Text(d, "under_reference") is not "highway"
            || Number(d, "min_vert_clear_under_ft") is not { } clearance
            || Clearance.Grade(clearance) == RoadSeverity.None)
        {
            return null;
        }

        return new LowBridge(
            row.Geometry.Id,
            Text(d, "structure_number") ?? row.Geometry.Id,
            Route(Text(d, "route_prefix"), Text(d, "route_number")),
            Text(d, "feature_intersected"),
            Text(d, "facility_carried"),
            clearance,
            Text(d, "posting_status_label") ?? Text(d, "posting_status"),
            row.Geometry.Bounds,
            row.Geometry.GeometryJson);
    }

    /// <summary>The route prefix code and the bare route number, as a displayable reference.</summary>
    internal static string? Route(string? prefix, string? number)
    {
        // Leading zeros are dropped before the prefix is applied. For example, prefix "1" with
        // number "0095" gives "I-95", prefix "9" with number "012" gives "12", and a number of
        // "000" trims to empty and yields null.
        var n = number?.TrimStart('0');
        if (string.IsNullOrEmpty(n))
        {
            return null;
        }
        return prefix switch
        {
            "1" => "I-" + n,
            "2" => "US " + n,
            "3" => "SR " + n,
            "4" => "CR " + n,
            _ => n,
        };
    }

    /// <summary>
    /// A missing or blank designation reaches the discard arm as null and also throws, with the
    /// message showing "(none)".
    /// </summary>
    public static HazmatRoute? Hazmat(RoadRow row)
    {
        var d = row.Fields;
        var designation = Text(d, "designation") switch
        {
            "designated" => HazmatDesignation.Designated,
            "restricted" => HazmatDesignation.Restricted,
            "preferred" => HazmatDesignation.Preferred,
            var other => throw Unknown("road_fmcsa_hazmat_route", row, "designation", other),
        };
        // A missing or non-array hazmat_classes gives an empty list, and entries inside the array
        // that are not strings are silently skipped.
        var classes = d.TryGetValue("hazmat_classes", out var v) && v is BsonArray a
            ? a.Where(x => x.IsString).Select(x => x.AsString).ToArray()
            : [];
        return new HazmatRoute(
            row.Geometry.Id,
            Text(d, "route_id") ?? row.Geometry.Id,
            designation,
            classes,
            Text(d, "route_name"),
            Text(d, "restriction_text"),
            Text(d, "jurisdiction"),
            row.Geometry.Bounds,
            row.Geometry.GeometryJson);
    }

    public static TruckNetworkSegment? Network(RoadRow row)
    {
        var d = row.Fields;
        // As with hazmat, any designation other than the two known values, including a missing
        // one, throws instead of dropping the row.
        var designation = Text(d, "designation") switch
        {
            "national_network" => TruckNetworkDesignation.NationalNetwork,
            "state_reported" => TruckNetworkDesignation.StateReported,
            var other => throw Unknown("road_fmcsa_national_network", row, "designation", other),
        };
        return new TruckNetworkSegment(
            row.Geometry.Id,
            designation,
            Text(d, "route"),
            Text(d, "local_name"),
            Text(d, "nn_label"),
            row.Geometry.Bounds,
            row.Geometry.GeometryJson);
    }

    public static RailCrossing? Crossing(RoadRow row)
    {
        var d = row.Fields;
        // Status is required to be "open" or "closed", and anything else throws. crossing_type is
        // looser: an unknown or missing value becomes null rather than an error.
        var open = Text(d, "status") switch
        {
            "open" => true,
            "closed" => false,
            var other => throw Unknown("road_fra_crossing", row, "status", other),
        };
        bool? isPublic = Text(d, "crossing_type") switch
        {
            "public" => true,
            "private" => false,
            _ => null,
        };
        return new RailCrossing(
            row.Geometry.Id,
            Text(d, "crossing_id") ?? row.Geometry.Id,
            open,
            isPublic,
            Text(d, "warning_device"),
            Text(d, "railroad"),
            Text(d, "street"),
            row.Geometry.Bounds,
            row.Geometry.GeometryJson);
    }

    public static TruckParking? Parking(RoadRow row)
    {
        var d = row.Fields;
        // Never returns null, so every parking row with geometry appears in the layer, and the
        // name comes from the geometry record, not the properties.
        return new TruckParking(
            row.Geometry.Id,
            row.Geometry.Name,
            Text(d, "highway_route"),
            Text(d, "mile_post"),
            Int(d, "truck_spaces"),
            row.Geometry.Bounds,
            row.Geometry.GeometryJson);
    }

    public static WeighStation? Wim(RoadRow row)
    {
        var d = row.Fields;
        var id = Text(d, "station_id");
        // Station ids get a "WIM " prefix, so "123" becomes "WIM 123". A missing id leaves the
        // name null, and WIM rows carry no roadway or direction.
        return new WeighStation(
            row.Geometry.Id,
            WeighStationKind.WeighInMotion,
            id is null ? null : "WIM " + id,
            null,
            null,
            Text(d, "functional_class"),
            row.Geometry.Bounds,
            row.Geometry.GeometryJson);
    }

    public static WeighStation? Enforcement(RoadRow row)
    {
        var d = row.Fields;
        // Enforcement stations take their name from the geometry record and fill roadway,
        // direction and type from the properties.
        return new WeighStation(
            row.Geometry.Id,
            WeighStationKind.Enforcement,
            row.Geometry.Name,
            Text(d, "roadway"),
            Text(d, "direction"),
            Text(d, "station_type"),
            row.Geometry.Bounds,
            row.Geometry.GeometryJson);
    }

    /// <summary>
    /// Rejects empty or whitespace geometry and the JSON literal null, including padded forms such
    /// as " null ".
    /// </summary>
    internal static bool HasGeometry(GeometryFeature g) =>
        !string.IsNullOrWhiteSpace(g.GeometryJson)
        && g.GeometryJson.Trim() != "null";

    /// <summary>
    /// Values are trimmed, so "  open " matches "open" in the switches above, while a non-string,
    /// missing or all-blank value becomes null.
    /// </summary>
    private static string? Text(BsonDocument d, string field) =>
        d.TryGetValue(field, out var v) && v.IsString
        && v.AsString.Trim() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Accepts any numeric BSON type, so an integer clearance such as 14 reads as 14.0.
    /// </summary>
    private static double? Number(BsonDocument d, string field) =>
        d.TryGetValue(field, out var v) && v.IsNumeric ? v.ToDouble() : null;

    private static int? Int(BsonDocument d, string field) =>
        d.TryGetValue(field, out var v) && v.IsNumeric ? v.ToInt32() : null;

    /// <summary>
    /// Names the collection, feature id, field and offending value so the failing row can be found
    /// in the data.
    /// </summary>
    private static InvalidDataException Unknown(
        string collection, RoadRow row, string field, string? value) =>
        new(
            $"{collection}/{row.Geometry.Id}: {field} '{value ?? "(none)"}' is not one this layer "
            + "knows; the loader's vocabulary changed and the layer must learn it.");
}
