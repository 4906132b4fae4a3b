namespace Ixrito.Drayage.Application;

/// <summary>
/// A structure that can clip a chassis. Strings are kept as supplied.
/// </summary>
public sealed record LowBridge(
    string Id,
    string StructureNumber,
    string? Route,
    string FeatureIntersected,
    string? FacilityCarried,
    double ClearanceUnderFt,
    string? Posting,
    Ixrito.Application.GeoBounds Bounds,
    string GeometryJson) : IRoadLayerRecord
{
    public const string Kind = "bridge";

    /// <summary>
    /// Computed on each read from the clearance, so it always agrees with the Clearance thresholds.
    /// </summary>
    public RoadSeverity Severity => Clearance.Grade(ClearanceUnderFt);

    /// <summary>
    /// The projection the panel consumes. Field order is the panel's reading order:
    /// the number that settles it first, identifiers last.
    /// </summary>
    public RoadFeature Feature => new(
        Id,
        Kind,
        FacilityCarried ?? StructureNumber,
        Fields((
            "Clearance",
            $"{Clearance.FeetAndInches(ClearanceUnderFt)} ({ClearanceUnderFt:0.00} ft)",
            false),
            ("Under", FeatureIntersected, false),
            ("Route", Route, false),
            ("Structure", StructureNumber, true),
            ("Posting", Posting, false)),
        Severity,
        Bounds,
        GeometryJson);

    /// <summary>
    /// Shared with HazmatRoute. Rows whose value is null, empty or whitespace are dropped and the
    /// rest keep their given order, so an absent Route or Posting leaves no row.
    /// </summary>
    internal static IReadOnlyList<RoadFeatureField> Fields(
        params (string Label, string? Value, bool Dim)[] rows)
    {
        var kept = new List<RoadFeatureField>();
        kept.AddRange(from r in rows
            where !string.IsNullOrWhiteSpace(r.Value)
            select new RoadFeatureField(r.Label, r.Value!, r.Dim));
        return kept.AsReadOnly();
    }
}
