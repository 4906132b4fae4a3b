using System.Collections.Generic;
using System.Linq;

namespace Ixrito;

/// <summary>
/// A piece of geometry of a given <see cref="Type"/>: loose points, polylines, and polygons made of rings.
/// </summary>
public sealed record GeoShape(
    string Type,
    IReadOnlyList<GeoPoint> Points,
    IReadOnlyList<IReadOnlyList<GeoPoint>> Lines,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<GeoPoint>>> Polygons)
{
    /// <summary>Every point in this shape: the loose points, then the line points, then the polygon ring points.</summary>
    public IEnumerable<GeoPoint> AllPoints => Points.Concat(Lines.SelectMany(l => l)).Concat(Polygons.SelectMany(p => p).SelectMany(r => r));

    /// <summary>Bounding box over <see cref="AllPoints"/>.</summary>
    public GeoBounds Bounds => GeoBounds.Of(AllPoints);

    /// <summary>Whether this shape contributes any geometry (points, lines, or polygon rings).</summary>
    public bool IsEmpty => !AllPoints.Any();
}
