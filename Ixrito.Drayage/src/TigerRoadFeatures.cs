using Ixrito.Drayage.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage;

/// <summary>
/// TIGER roads at zoom, as line features off the already-shipped backend rows.
/// The road CLASSES are the point: primary / secondary / local are different
/// layers drawn with different weight, and a zoom floor per class is what makes
/// a continent a highway map while a city is full of detail.
/// </summary>
internal sealed class TigerRoadFeatures : IMapFeatures
{
    /// <summary>
    /// Each instance serves exactly one road class; the class fixes both its style and its zoom
    /// floor.
    /// </summary>
    private readonly MapService _service;
    private readonly string _class;
    private readonly LineStyle _style;

    public TigerRoadFeatures(MapService service, string roadClass)
    {
        _service = service;
        _class = roadClass;
        // The style is resolved once here, not per feature, so every feature in this layer shares
        // one LineStyle instance.
        _style = StyleFor(_class);
    }

    /// <summary>
    /// Any class other than "primary" or "secondary", including a misspelt one, gets the local
    /// style.
    /// </summary>
    public static LineStyle StyleFor(string roadClass) => roadClass switch
    {
        "primary" => new LineStyle { Stroke = MapTone.Red, Opacity = 0.75f, Width = 1.3f, WidthFromZoom10 = 2.4f },
        "secondary" => new LineStyle { Stroke = MapTone.Amber, Opacity = 0.7f, Width = 1.0f, WidthFromZoom10 = 1.7f },
        // Locals are thin, or the map turns to hair.
        _ => new LineStyle { Stroke = MapTone.Muted, Opacity = 0.6f, Width = 0.8f, WidthFromZoom10 = 1.1f },
    };

    /// <summary>Minimum zoom for a class. A continent shows the spine and nothing else.</summary>
    public static int MinZoomFor(string roadClass) => roadClass switch
    {
        "primary" => 7,
        "secondary" => 10,
        _ => 13,
    };

    /// <summary>Minimum zoom at which a class carries its name.</summary>
    public static int LabelMinZoomFor(string roadClass) => roadClass switch
    {
        "primary" => 9,
        "secondary" => 12,
        _ => 15,
    };

    /// <summary>The same features, for a caller that cannot wait: the backend read is awaited here.</summary>
    public IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom) =>
        FeaturesInAsync(viewport, zoom, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken)
    {
        // The floor is checked before the backend call, so a zoom below it costs no request. At
        // zoom 9.6, for example, only primary roads load.
        if (zoom < MinZoomFor(_class)) return [];

        // Math.Round rounds halves to even: 12.5 asks for 12 and 13.5 asks for 14.
        var rows = await _service.RoadsAsync(_class, MapFeatureBuilder.Viewport(viewport), (int)Math.Round(zoom), cancellationToken)
            .ConfigureAwait(false);

        var result = new List<MapFeature>();
        result.AddRange(rows.SelectMany(row =>
        {
            var props = BuildingFeatures.Properties(row.PropertiesJson);
            // An empty name counts as no name, so the tooltip falls back to "local road" rather
            // than a blank.
            var name = props.GetValueOrDefault("name") is { Length: > 0 } n ? n : null;
            // One row can yield several line features, which is why the rows go through
            // SelectMany.
            return MapFeatureBuilder.Lines(row, (id, points) => new LineFeature(id, "road", points)
            {
                Label = name,
                Tooltip = name ?? _class + " road",
                Style = _style,
                Fields =
                [
                    new MapField("Road", name ?? "—"),
                    new MapField("Class", _class),
                    new MapField("Route type", props.GetValueOrDefault("rttyp") is { Length: > 0 } rt ? rt : "—"),
                ],
            });
        }));
        return result;
    }
}
