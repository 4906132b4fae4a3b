using Ixrito.Drayage.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage;

/// <summary>
/// Building footprints, as polygon features. Off below zoom 15; each footprint
/// carries its <c>height_m</c>, occupancy and address.
/// </summary>
internal sealed class BuildingFeatures : IMapFeatures
{
    private readonly MapService _service;

    public BuildingFeatures(MapService service)
    {
        _service = service;
    }

    /// <summary>Buildings are the heaviest viewport layer: thousands per tile in a city.</summary>
    public static readonly PolygonStyle Style = new()
    {
        Fill = MapTone.Orange,
        FillOpacity = 0.85f,
        Stroke = MapTone.Muted,
        StrokeOpacity = 0.6f,
        StrokeWidth = 0.5f,
    };

    /// <summary>
    /// Over the satellite raster there is no point hatching the ground inside
    /// every roof: the photo already shows it. Only the OUTLINE is added there,
    /// so a footprint that the raster's labels have wiped out still reads as a
    /// measured area.
    /// </summary>
    public static readonly PolygonStyle OverImagery = new()
    {
        Fill = MapTone.Transparent,
        Stroke = MapTone.Red,
        StrokeOpacity = 0.5f,
        StrokeWidth = 0.5f,
    };

    /// <summary>The same features, for a caller that cannot wait: the backend read is awaited here.</summary>
    public IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom) =>
        FeaturesInAsync(viewport, zoom, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Below zoom 15 this returns an empty list without a backend call.
    /// </summary>
    public async Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken)
    {
        // Density policy: buildings exist from zoom 15. Below that they would be
        // noise, so the layer is off.
        if (zoom < 15) return [];

        var rows = await _service.BuildingsAsync(MapFeatureBuilder.Viewport(viewport), (int)Math.Round(zoom), cancellationToken)
            .ConfigureAwait(false);

        var result = new List<MapFeature>();
        // SelectMany flattens multi-part footprints into one feature per part.
        result.AddRange(rows.SelectMany(row =>
        {
            var props = Properties(row.PropertiesJson);
            // The height text is shown as stored with " m" appended, for example "12.5 m". It is
            // not parsed here, so any non-empty value is displayed.
            var height = props.TryGetValue("height_m", out var h) && h is { Length: > 0 } ? h + " m" : "height unknown";
            var where = string.Join(", ", new[] { props.GetValueOrDefault("address"), props.GetValueOrDefault("city") }
                .Where(x => x is { Length: > 0 })!);
            return MapFeatureBuilder.Polygons(row, (id, rings) => new PolygonFeature(id, "building", rings)
            {
                Label = null,
                Tooltip = where.Length > 0 ? where + " · " + height : height,
                Style = Style,
                Fields =
                [
                    new MapField("Height", height),
                    new MapField("Occupancy", props.GetValueOrDefault("occupancy") ?? "—"),
                    new MapField("Address", where.Length > 0 ? where : "—"),
                ],
            });
        }));
        return result;
    }

    /// <summary>Flattens a backend properties JSON object into string fields.</summary>
    internal static IReadOnlyDictionary<string, string> Properties(string json)
    {
        // Keys are compared ordinally, so "Name" and "name" are separate entries.
        var result = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // Blank or null input yields an empty map instead of a parse error.
        if (string.IsNullOrWhiteSpace(json)) return result;
        // Malformed JSON throws here. A root that is not an object throws on EnumerateObject.
        using var document = JsonDocument.Parse(json);
        foreach (var prop in document.RootElement.EnumerateObject())
            result[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString() ?? "",
                JsonValueKind.Number => prop.Value.GetRawText(),
                JsonValueKind.Null => "",
                _ => prop.Value.GetRawText(),
            };
        return result;
    }
}
