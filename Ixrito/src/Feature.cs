namespace Ixrito;

/// <summary>A filled area made of one or more rings. Carries its id and kind through to the renderer.</summary>
public sealed class PolygonFeature : MapFeature
{
    /// <summary>Every region behind this feature, primary first. Empty by default.</summary>
    public IReadOnlyList<string> Groups { get; init; } = [];

    /// <summary>
    /// The rings list is kept as given, not copied, so later changes by the caller show in Rings
    /// but not in Bounds.
    /// </summary>
    public PolygonFeature(string id, string kind, IReadOnlyList<IReadOnlyList<GeoPoint>> rings)
        : base(id, kind)
    {
        Rings = rings;
        // Bounds cover every point of every ring, so a hole or extra ring still widens the box;
        // empty rings give whatever GeoBounds.Of returns for no points.
        Bounds = GeoBounds.Of(rings.SelectMany(r => r));
    }

    /// <summary>
    /// Wraps the single ring as the only entry, so it is Rings[0].
    /// </summary>
    public PolygonFeature(string id, string kind, IReadOnlyList<GeoPoint> ring)
        : this(id, kind, [ring]) { }

    /// <summary>The rings that make up the area.</summary>
    public IReadOnlyList<IReadOnlyList<GeoPoint>> Rings { get; }

    /// <summary>Its own fill and stroke, used instead of the layer's. Null for every other feature.</summary>
    public PolygonStyle? Style { get; init; }

    /// <summary>True when the style in effect is hatched, or when the feature stands for more than
    /// one entry in <see cref="Groups"/>.</summary>
    public bool IsHatched(PolygonStyle layerStyle) => (Style ?? layerStyle).Hatched || Groups.Count > 1;

    public override GeoBounds Bounds { get; }

    /// <summary>Draw one label for the whole area.</summary>
    public bool MonoLabel { get; init; }
}

/// <summary>An open run of points.</summary>
public sealed class LineFeature(string id, string kind, IReadOnlyList<GeoPoint> points) : MapFeature(id, kind)
{
    public IReadOnlyList<GeoPoint> Points { get; } = points;

    /// <summary>Its own stroke, used instead of the layer's. Null for every other feature.</summary>
    public LineStyle? Style { get; init; }

    /// <summary>
    /// Computed once at construction; the points list is not copied, so Bounds reflects the points
    /// as they were then.
    /// </summary>
    public override GeoBounds Bounds { get; } = GeoBounds.Of(points);
}

/// <summary>A location. <see cref="Glyph"/> is how it is drawn.</summary>
public sealed class PointFeature(string id, string kind, GeoPoint location, PinGlyph glyph = PinGlyph.Dot) : MapFeature(id, kind)
{
    public GeoPoint Location { get; } = location;

    public PinGlyph Glyph { get; } = glyph;

    /// <summary>Null for every other feature.</summary>
    public MapTone? Tone { get; init; }

    /// <summary>Draw a single label for the point.</summary>
    public bool MonoLabel { get; init; }

    /// <summary>
    /// Recomputed on each read from Location, which cannot change after construction.
    /// </summary>
    public override GeoBounds Bounds => GeoBounds.At(Location);
}
