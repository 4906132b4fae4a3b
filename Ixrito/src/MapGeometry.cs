using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Geometry helpers for map features: point-in-polygon testing in Web
/// Mercator and the distance from a point to a segment.</summary>
public static class MapGeometry
{
    /// <summary>Whether <paramref name="point"/> (degrees) falls inside <paramref name="rings"/>,
    /// an exterior followed by any holes, under the even-odd rule: every ring
    /// toggles, so a point in a hole counts as outside. Rings with fewer than
    /// three vertices are skipped.
    /// </summary>
    public static bool Contains(IReadOnlyList<IReadOnlyList<GeoPoint>> rings, GeoPoint point)
    {
        // The test runs on projected coordinates at zoom 0, so edges are straight in Web Mercator
        // rather than in degrees.
        var (px, py) = WebMercator.Project(point, 0);
        var inside = false;
        foreach (var ring in rings)
        {
            if (ring.Count < 3) continue;
            // Starting from the last vertex closes the ring without requiring the first vertex to
            // be repeated at the end.
            var (ax, ay) = WebMercator.Project(ring[ring.Count - 1], 0);
            foreach (var vertex in ring)
            {
                var (bx, by) = WebMercator.Project(vertex, 0);
                // Exactly one lateral side of each edge counts, so shared
                // vertices between neighbouring edges are not double-counted.
                if ((by > py) != (ay > py) &&
                    px < (ax - bx) * (py - by) / (ay - by) + bx)
                {
                    inside = !inside;
                }
                // The current vertex becomes the start of the next edge.
                ax = bx; ay = by;
            }
        }
        return inside;
    }

    /// <summary>The distance from <paramref name="p"/> to the segment from
    /// <paramref name="a"/> to <paramref name="b"/>.</summary>
    public static float DistanceToSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        // A zero length means a and b coincide; t is then pinned to 0 so the division is never
        // reached.
        float len2 = dx * dx + dy * dy;
        // Clamping to 0..1 keeps the foot on the segment: for a=(0,0), b=(10,0), p=(15,3), t=1.5
        // clamps to 1 and the distance is to b, sqrt(25+9)≈5.83.
        float t = len2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0f, 1f);
        return SKPoint.Distance(p, new SKPoint(a.X + t * dx, a.Y + t * dy));
    }
}
