/*
 * Defines map layers that pair an id with a feature source and display settings. The base class
 * starts every layer visible and interactive, with the nouns "feature" and "features" and an empty
 * legend. Each subclass adds a style with a default value and its own label zoom setting. Its
 * second constructor wraps a feature sequence in a MapFeatureList and chains to the source
 * constructor.
 */
namespace Ixrito;

public abstract class MapLayer
{
    protected MapLayer(string id, IMapFeatures source)
    {
        Id = id;
        Source = source;
        IsVisible = true;
        IsInteractive = true;
        One = "feature";
        Many = "features";
        // Legend has no setter, so callers fill this one list in place rather than replacing it.
        Legend = [];
    }
    public string Id { get; }
    public IMapFeatures Source { get; set; }
    public bool IsVisible { get; set; }
    public bool IsInteractive { get; set; }
    public double MinZoom { get; set; }
    public bool IsBasemap { get; set; }
    public string? Label { get; set; }
    public string? SourceName { get; set; }
    public string One { get; set; }
    public string Many { get; set; }
    public List<MapLegendRow> Legend { get; }
}

public sealed class PolygonLayer : MapLayer
{
    public PolygonStyle Style { get; set; } = PolygonStyle.Ground;
    public PolygonLayer(string id, IMapFeatures source) : base(id, source) { }
    public PolygonLayer(string id, IEnumerable<PolygonFeature> features) : this(id, new MapFeatureList(features)) { }

    public PolygonStyle ImageryStyle { get; set; }
    public double LabelMinZoom { get; set; }
}

public class LineLayer : MapLayer
{
    public LineStyle Style { get; set; } = LineStyle.Road;
    public LineLayer(string id, IMapFeatures source) : base(id, source) { }
    public LineLayer(string id, IEnumerable<LineFeature> features) : this(id, new MapFeatureList(features)) { }
    public double LabelMinZoom { get; set; }
}

public sealed class RouteLayer : LineLayer
{
    /// <summary>
    /// The inherited initializer sets Road first, and then this body replaces it with
    /// RouteStyle.Line.
    /// </summary>
    public RouteLayer(string id, IMapFeatures source) : base(id, source) => Style = RouteStyle.Line;
    /// <summary>
    /// Chaining through the source constructor makes feature-built routes get RouteStyle.Line too.
    /// </summary>
    public RouteLayer(string id, IEnumerable<LineFeature> features) : this(id, new MapFeatureList(features)) { }
}

public sealed class PointLayer : MapLayer
{
    public bool ShowLabels { get; set; } = true;
    public float PinRadius { get; set; } = 4.5f;
    public PointLayer(string id, IMapFeatures source) : base(id, source) { }
    public PointLayer(string id, IEnumerable<PointFeature> features) : this(id, new MapFeatureList(features)) { }
    public double LabelMinZoom { get; set; }
}
