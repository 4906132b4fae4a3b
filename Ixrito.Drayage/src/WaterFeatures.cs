using Ixrito.Drayage.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage;

/// <summary>
/// TIGER area-water — lakes, rivers as wide as a street, reservoirs, bays,
/// ponds, salt ponds — off the backend's already-shipped `water` rows.
/// </summary>
internal sealed class WaterFeatures : IMapFeatures
{
    private readonly MapService _service;

    public WaterFeatures(MapService service)
    {
        _service = service;
    }

    /// <summary>Water reads as a fill, not a shoreline: pale blue with no outline.</summary>
    public static readonly PolygonStyle Style = new()
    {
        Fill = MapTone.CoastalBlue,
        FillOpacity = 1f,
        Stroke = MapTone.Transparent,
        StrokeWidth = 0f,
    };

    /// <summary>The same features, for a caller that cannot wait: the backend read is awaited here.</summary>
    public IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom) =>
        FeaturesInAsync(viewport, zoom, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Returns an empty list, with no backend call, below zoom 9.
    /// </summary>
    public async Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken)
    {
        // Mid overview and up.
        if (zoom < 9) return [];

        var rows = await _service.WaterAsync(MapFeatureBuilder.Viewport(viewport), (int)Math.Round(zoom), cancellationToken)
            .ConfigureAwait(false);

        var result = new List<MapFeature>();
        result.AddRange(rows.SelectMany(row =>
        {
            var props = BuildingFeatures.Properties(row.PropertiesJson);
            var name = props.GetValueOrDefault("name") is { Length: > 0 } n ? n : null;
            // A missing or empty kind becomes "water" so the tooltip and the Kind field always
            // have text.
            var kind = props.GetValueOrDefault("kind") is { Length: > 0 } k ? k : "water";
            // A multi-part row becomes several polygon features, all sharing the same name and
            // kind.
            return MapFeatureBuilder.Polygons(row, (id, rings) => new PolygonFeature(id, "water", rings)
            {
                Label = name,
                Tooltip = name is null ? kind : name + " · " + kind,
                Style = Style,
                Fields =
                [
                    new MapField("Water", name ?? "—"),
                    new MapField("Kind", kind),
                ],
            });
        }));
        return result;
    }
}
