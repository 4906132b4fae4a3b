using System;
using System.Collections.Generic;

namespace Ixrito;

/// <summary>The smallest latitude/longitude rectangle containing a set of points.</summary>
public readonly record struct GeoBounds(double West, double South, double East, double North)
{
    /// <summary>The empty rectangle: contains nothing and is the identity for <see cref="Union"/>.</summary>
    public static GeoBounds Empty { get; } =
        new(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);

    /// <summary>True when the rectangle contains no points (south above north, or west beyond east).</summary>
    public bool IsEmpty => North < South || East < West;

    /// <summary>The center of the rectangle.</summary>
    public GeoPoint Center => new((South + North) / 2, (West + East) / 2);

    /// <summary>A degenerate rectangle holding just this point.</summary>
    public static GeoBounds At(GeoPoint p) =>
        new(p.Longitude, p.Latitude, p.Longitude, p.Latitude);

    /// <summary>True when the point lies within the rectangle (edges inclusive).</summary>
    public bool Contains(GeoPoint p) =>
        p.Latitude >= South && p.Latitude <= North && p.Longitude >= West && p.Longitude <= East;

    /// <summary>True when the two rectangles overlap (edges touching count).</summary>
    public bool Intersects(GeoBounds other) =>
        !IsEmpty && !other.IsEmpty &&
        other.West <= East && other.East >= West && other.South <= North && other.North >= South;

    /// <summary>This rectangle grown to also contain the point. Empty grows to a point.</summary>
    public GeoBounds Including(GeoPoint p) =>
        IsEmpty
            ? At(p)
            : new GeoBounds(
                Math.Min(West, p.Longitude), Math.Min(South, p.Latitude),
                Math.Max(East, p.Longitude), Math.Max(North, p.Latitude));

    /// <summary>
    /// The smallest rectangle containing both rectangles — the corner-wise min/max.
    /// Empty is the identity, so either operand is returned unchanged.
    /// </summary>
    public GeoBounds Union(GeoBounds other)
    {
        // A rectangle with south above north or west beyond east is empty even with finite
        // corners, so returning early keeps such values out of the min/max below.
        if (IsEmpty)
        {
            return other;
        }
        if (other.IsEmpty)
        {
            return this;
        }
        // Longitude never wraps at 180 degrees, so joining 170..175 with -175..-170 gives West
        // -175, East 175.
        return new GeoBounds(
            Math.Min(West, other.West), Math.Min(South, other.South),
            Math.Max(East, other.East), Math.Max(North, other.North));
    }

    /// <summary>The smallest rectangle containing every point; empty if there are none.</summary>
    public static GeoBounds Of(IEnumerable<GeoPoint> points)
    {
        // Starting at Empty means no points give Empty, and the first point replaces it via At.
        // For example, (10, 20) and (-5, 30) give West 20, South -5, East 30, North 10.
        var bounds = Empty;
        foreach (var p in points)
        {
            bounds = bounds.Including(p);
        }
        return bounds;
    }
}
