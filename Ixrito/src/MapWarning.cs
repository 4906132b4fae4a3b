namespace Ixrito;

/// <summary>
/// Severity of a drawn map warning. Warn/Fail use the status theme tones;
/// Info uses the accent tone.
/// </summary>
public enum MapWarningSeverity
{
    /// <summary>
    /// Info is value 0, so a default severity is Info. ToneOf sends every value other than Warn or
    /// Fail to Accent, including undefined casts.
    /// </summary>
    Info,
    Warn,
    Fail
}

/// <summary>
/// One warning marker on the map: which layer glyph sits on the feature.
/// </summary>
public sealed record MapWarning(
    MapLegendGlyph Glyph,
    MapWarningSeverity Severity,
    string Text,
    string FeatureId)
{
    /// <summary>Provenance — a source/kind-value key the asset panel / legend
    /// dims when that dataset is off. Null or empty = not tied to a dataset.</summary>
    public string Source { get; init; }

    /// <summary>Finer kind within Source (catalog categories: Event Horizon /
    /// Supernova / ...). Null or empty = unused. Overlays filter on this so
    /// disabling one sub-kind does not blank the rest of the source.</summary>
    public string Kind { get; init; }

    /// <summary>Where to draw an out-of-view warning marker (catalog hazards,
    /// distant structures). Null for warnings drawn on their feature, which
    /// are anchored at the drawn layer position instead.</summary>
    public GeoPoint? At { get; init; }

    /// <summary>Zoom level an off-view warning collapses under. Null = the
    /// layer's own floor; ignored for in-view warnings.</summary>
    public double? Zoom { get; init; }

    /// <summary>The severity's theme tone the canvas paints it with:
    /// warn = StatusWarnText, fail = StatusFail, otherwise Accent.</summary>
    public static MapTone ToneOf(MapWarningSeverity severity) => severity switch
    {
        MapWarningSeverity.Warn => MapTone.StatusWarnText,
        MapWarningSeverity.Fail => MapTone.StatusFail,
        _ => MapTone.Accent
    };

    /// <summary>
    /// Derived on every read rather than stored, so a with-copy that changes Severity always gets
    /// the matching tone, and Tone plays no part in record equality.
    /// </summary>
    public MapTone Tone => ToneOf(Severity);
}
