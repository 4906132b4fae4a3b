using Ixrito.Application;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage;

/// <summary>
/// Builds the <see cref="MapFeature"/>s for each vector layer on the map canvas. The domain
/// service returns <see cref="GeometryFeature"/> rows, and this class turns each row's GeoJSON
/// geometry and its properties into features the canvas can hit-test and tooltip.
/// </summary>
public static class MapFeatureBuilder
{
    /// <summary>Tone for a road severity.</summary>
    public static MapTone ToneOf(RoadSeverity severity, MapTone ungraded) => severity switch
    {
        RoadSeverity.Warn => MapTone.Caution,
        RoadSeverity.Fail => MapTone.Danger,
        _ => ungraded,
    };

    /// <summary>One GeoJSON row in as all of its renderable parts — points, lines and polygons.</summary>
    public static IEnumerable<MapFeature> From(RoadFeature feature, PinGlyph glyph, MapTone ungraded, float[]? dash = null)
    {
        // The method is an iterator, so this check and the parse below run only when the result is
        // first enumerated, not when From is called.
        ArgumentNullException.ThrowIfNull(feature);

        var shape = GeoJson.Parse(feature.GeometryJson);
        var tone = ToneOf(feature.Severity, ungraded);
        // Built once per row and shared by every part the row splits into, so all parts show the
        // same detail fields.
        var fields = Fields(feature.Fields);

        // The part counter restarts for each geometry type, so a row holding two points and two
        // lines gives "id#1", "id#2" for both kinds; ids are only distinct within one kind.
        var i = 0;
        foreach (var point in shape.Points)
        {
            yield return new PointFeature(Part(feature.Id, i++, shape.Points.Count), feature.Kind, point, glyph)
            {
                Label = feature.Label,
                Tooltip = feature.Label,
                Fields = fields,
                Tone = tone,
            };
        }

        i = 0;
        foreach (var line in shape.Lines)
        {
            yield return new LineFeature(Part(feature.Id, i++, shape.Lines.Count), feature.Kind, line)
            {
                Label = feature.Label,
                Tooltip = feature.Label,
                Fields = fields,
                Style = new LineStyle { Stroke = tone, Dash = dash, Width = 1.6f, Opacity = 0.9f },
            };
        }

        i = 0;
        foreach (var polygon in shape.Polygons)
        {
            yield return new PolygonFeature(Part(feature.Id, i++, shape.Polygons.Count), feature.Kind, polygon)
            {
                Label = feature.Label,
                Tooltip = feature.Label,
                Fields = fields,
                Style = new PolygonStyle { Fill = tone, FillOpacity = 0.25f, Stroke = tone, StrokeOpacity = 0.8f },
            };
        }
    }

    /// <summary>One GeoJSON row in as the polygons it geometrizes to.</summary>
    public static IEnumerable<PolygonFeature> Polygons(GeometryFeature geometry, Func<string, IReadOnlyList<IReadOnlyList<GeoPoint>>, PolygonFeature> make)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(make);

        // Like From, this runs lazily on enumeration; a null geometry throws when the sequence is
        // first walked.
        var shape = GeoJson.Parse(geometry.GeometryJson);
        var i = 0;
        foreach (var polygon in shape.Polygons) yield return make(Part(geometry.Id, i++, shape.Polygons.Count), polygon);
    }

    /// <summary>One GeoJSON row in as the lines it geometrizes to.</summary>
    public static IEnumerable<LineFeature> Lines(GeometryFeature geometry, Func<string, IReadOnlyList<GeoPoint>, LineFeature> make)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(make);

        var shape = GeoJson.Parse(geometry.GeometryJson);
        var i = 0;
        foreach (var line in shape.Lines) yield return make(Part(geometry.Id, i++, shape.Lines.Count), line);
    }

    public static IReadOnlyList<MapField> Fields(IReadOnlyList<RoadFeatureField> fields)
    {
        var list = new List<MapField>();
        // Field order from the row is kept, so details list in the order the service returned
        // them.
        list.AddRange(fields.Select(f => new MapField(f.Label, f.Value, f.Mono)));

        return list;
    }

    /// <summary>
    /// A geometry that yields one part keeps the bare row id; several parts get 1-based suffixes,
    /// e.g. id "r7" with three polygons gives "r7#1", "r7#2", "r7#3", so every part has its own id
    /// for hit-testing.
    /// </summary>
    private static string Part(string id, int index, int count) => count == 1 ? id : $"{id}#{index + 1}";

    /// <summary>
    /// Copies the canvas bounds into the application-layer bounds type the service expects, keeping
    /// west, south, east, north order.
    /// </summary>
    public static Ixrito.Application.GeoBounds Viewport(GeoBounds viewport) => new(viewport.West, viewport.South, viewport.East, viewport.North);
}

/// <summary>One road layer as a map layer, zoom-gated.</summary>
sealed class RoadLayerFeatures : IMapFeatures
{
    private readonly MapService service;
    private readonly string kind;
    private readonly double minZoom;
    private readonly PinGlyph glyph;
    private readonly MapTone ungraded;
    private readonly float[]? dash;

    public RoadLayerFeatures(MapService service, string kind, double minZoom, PinGlyph glyph, MapTone ungraded, float[]? dash = null)
    {
        this.service = service;
        this.kind = kind;
        this.minZoom = minZoom;
        this.glyph = glyph;
        this.ungraded = ungraded;
        this.dash = dash;
    }

    /// <summary>The same features, for a caller that cannot wait: the backend read is awaited here.</summary>
    public IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom) =>
        FeaturesInAsync(viewport, zoom, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken)
    {
        // Below the layer's zoom floor nothing is fetched, keeping dense road layers off wide
        // views.
        if (zoom < this.minZoom) return [];

        // The service takes an integer zoom, so 7.5 rounds to 8 while the minZoom gate above
        // compares the unrounded value.
        var rows = await this.service.RoadLayerAsync(this.kind, MapFeatureBuilder.Viewport(viewport), (int)Math.Round(zoom), cancellationToken).ConfigureAwait(false);
        var list = new List<MapFeature>();
        // A row can expand into several features, one per point, line and polygon part, so the
        // list can be longer than the row count.
        list.AddRange(rows.SelectMany(r => MapFeatureBuilder.From(r, this.glyph, this.ungraded, this.dash)));

        return list;
    }
}

/// <summary>The state outlines — shown at every zoom.</summary>
sealed class StateFeatures : IMapFeatures
{
    public const double LabelMinZoom = 4;

    public static readonly PolygonStyle Style = new() { Fill = MapTone.Water, Stroke = MapTone.Border, StrokeOpacity = 0.9f, StrokeWidth = 1.4f };

    private readonly MapService service;

    public StateFeatures(MapService service) => this.service = service;

    /// <summary>The same features, for a caller that cannot wait: the backend read is awaited here.</summary>
    public IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom) =>
        FeaturesInAsync(viewport, zoom, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken)
    {
        var rows = await this.service.StatesAsync(MapFeatureBuilder.Viewport(viewport), (int)Math.Round(zoom), cancellationToken).ConfigureAwait(false);
        var list = new List<MapFeature>();
        list.AddRange(rows.SelectMany(r =>
        {
            // The postal abbreviation comes from the row's properties; it may be missing, and the
            // tooltip and Code field fall back accordingly.
            var usps = BuildingFeatures.Properties(r.PropertiesJson).GetValueOrDefault("state");

            return MapFeatureBuilder.Polygons(r, (id, rings) => new PolygonFeature(id, "state", rings)
            {
                Label = r.Name ?? r.Id,
                Tooltip = usps is { Length: > 0 } ? $"{r.Name} · {usps}" : r.Name,
                Style = Style,
                Fields =
                [
                    new MapField("State", r.Name ?? "—"),
                    new MapField("Code", usps ?? "—", Mono: true),
                ],
            });
        }));

        return list;
    }
}

/// <summary>County outlines, labelled with the county name.</summary>
sealed class CountyFeatures : IMapFeatures
{
    private readonly MapService service;

    public CountyFeatures(MapService service) => this.service = service;

    /// <summary>The same features, for a caller that cannot wait: the backend read is awaited here.</summary>
    public IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom) =>
        FeaturesInAsync(viewport, zoom, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken)
    {
        var rows = await this.service.CountiesAsync(MapFeatureBuilder.Viewport(viewport), (int)Math.Round(zoom), cancellationToken).ConfigureAwait(false);
        var list = new List<MapFeature>();
        list.AddRange(rows.SelectMany(r => MapFeatureBuilder.Polygons(r, (id, rings) => new PolygonFeature(id, "county", rings)
        {
            Label = $"{r.Name ?? r.Id} County",
        })));

        return list;
    }
}

/// <summary>
/// The ZCTA cells held by zones, marked in the accent tone; the tooltip names the zones
/// holding each cell.
/// </summary>
sealed class ZoneCellFeatures : IMapFeatures
{
    public const double MinZoom = 8;

    private readonly MapService service;

    public ZoneCellFeatures(MapService service)
    {
        this.service = service;
        // Ordinal keys match ZCTA ids exactly as the service returns them, with no culture or case
        // folding.
        this.Holdings = new Dictionary<string, IReadOnlyList<ZoneHolding>>(StringComparer.Ordinal);
    }

    /// <summary>Every held ZCTA and the zones holding it.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<ZoneHolding>> Holdings { get; set; }

    /// <summary>The same features, for a caller that cannot wait: the backend read is awaited here.</summary>
    public IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom) =>
        FeaturesInAsync(viewport, zoom, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken)
    {
        // An empty holdings map skips the service call entirely; callers must assign Holdings
        // before any cell can show.
        if (this.Holdings.Count == 0 || zoom < ZoneCellFeatures.MinZoom) return [];

        var rows = await this.service.ZctasAsync(MapFeatureBuilder.Viewport(viewport), (int)Math.Round(zoom), cancellationToken).ConfigureAwait(false);
        var list = new List<MapFeature>();

        foreach (var row in rows)
        {
            // Only ZCTAs some zone holds are drawn; every other row from the service is dropped.
            if (!this.Holdings.TryGetValue(row.Id, out var holders)) continue;

            list.AddRange(MapFeatureBuilder.Polygons(row, (id, rings) =>
            {
                var feature = new PolygonFeature(id, "zcta", rings)
                {
                    Label = row.Id,
                    Tooltip = $"{row.Id} · held by {string.Join(" · ", holders.Select(h => h.ZoneName))}",
                    Fields =
                    [
                        new MapField("ZCTA", row.Id, true),
                        new MapField("Held by", string.Join(", ", holders.Select(h => h.ZoneName))),
                    ],
                    Groups = holders.Select(h => h.ZoneId).ToList(),
                    Style = new PolygonStyle { Fill = MapTone.Accent, FillOpacity = 0.3f, Stroke = MapTone.Accent, StrokeOpacity = 0.9f },
                };

                return feature;
            }));
        }

        return list;
    }
}

/// <summary>
/// The ZCTA layer, shown from <see cref="MinZoom"/>; the tooltip names the code.
/// </summary>
sealed class PostalCodeFeatures : IMapFeatures
{
    public const double MinZoom = 9;
    public const double LabelMinZoom = 12;

    public static readonly PolygonStyle Style = new() { Fill = MapTone.Water, Stroke = MapTone.Border, StrokeOpacity = 0.7f, StrokeWidth = 0.8f, Dash = [3f, 3f] };

    private readonly MapService service;

    public PostalCodeFeatures(MapService service) => this.service = service;

    /// <summary>The same features, for a caller that cannot wait: the backend read is awaited here.</summary>
    public IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom) =>
        FeaturesInAsync(viewport, zoom, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken)
    {
        // ZCTA outlines are only fetched from zoom 9, since at wider views they would crowd the
        // map.
        if (zoom < PostalCodeFeatures.MinZoom) return [];

        var rows = await this.service.ZctasAsync(MapFeatureBuilder.Viewport(viewport), (int)Math.Round(zoom), cancellationToken).ConfigureAwait(false);
        var list = new List<MapFeature>();
        list.AddRange(rows.SelectMany(row => MapFeatureBuilder.Polygons(row, (id, rings) => new PolygonFeature(id, "postal", rings)
        {
            // The bare code as the label; the tooltip carries the "ZCTA" prefix.
            Label = row.Id,
            MonoLabel = true,
            Tooltip = $"ZCTA {row.Id}",
            Fields = [new MapField("Postal code", row.Id, Mono: true)],
            Style = Style,
        })));

        return list;
    }
}
