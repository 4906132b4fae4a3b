using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Ixrito.Reveal;

/// <summary>
/// Tracing of shapes as if drawn by a pen: the outline is walked by arc length
/// and cut off where the requested fraction of its length is reached. Results
/// are returned as line segments.
/// </summary>
public static class PenTrace
{
    /// <summary>How many chords a frame walk spends on each rounded corner.</summary>
    public const int CornerSteps = 8;

    /// <summary>
    /// A rectangle's outline traced from the middles of its left and right
    /// sides, up and down at once, around the corners to the middles of its
    /// top and bottom sides. Each rounded corner is walked as a set of chords.
    /// </summary>
    public static IReadOnlyList<(SKPoint From, SKPoint To)> TraceFrame(SKRect rect, float progress, float radius = 0f)
    {
        List<(SKPoint From, SKPoint To)> segments = new(40);
        if (rect.Width <= 0f || rect.Height <= 0f || progress <= 0f)
        {
            return segments;
        }

        // The radius is capped at half the shorter side so two corners never overlap on one side.
        float r = Math.Clamp(radius, 0f, Math.Min(rect.Width, rect.Height) / 2f);
        float mid = rect.MidY;
        float topMid = rect.MidX;
        // The reach is a length along one quarter of the outline, since four walks run at once
        // from the side middles.
        float reach = Math.Clamp(progress, 0f, 1f) * PenLength(rect, r);
        void Walk(SKPoint[] points)
        {
            float remaining = reach;
            // Each walk spends its own copy of the reach, so all four quarters advance the same
            // distance.
            for (int i = 0; i + 1 < points.Length && remaining > 0f; i++)
            {
                SKPoint from = points[i];
                SKPoint to = points[i + 1];
                float length = Distance(from, to);
                // Zero-length steps, such as a straight side when the radius equals half the
                // height, are skipped to avoid dividing by zero.
                if (length <= 0f)
                {
                    continue;
                }

                // The last segment is cut short at the remaining reach; later ones are not reached
                // because remaining drops to zero or below.
                float fraction = Math.Min(1f, remaining / length);
                segments.Add((from, new SKPoint(from.X + (to.X - from.X) * fraction, from.Y + (to.Y - from.Y) * fraction)));
                remaining -= length;
            }
        }

        Walk([
            new SKPoint(rect.Left, mid),
            new SKPoint(rect.Left, rect.Top + r),
            .. Corner(rect.Left + r, rect.Top + r, r, 180f, 270f),
            new SKPoint(topMid, rect.Top),
        ]);
        Walk([
            new SKPoint(rect.Left, mid),
            new SKPoint(rect.Left, rect.Bottom - r),
            .. Corner(rect.Left + r, rect.Bottom - r, r, 180f, 90f),
            new SKPoint(topMid, rect.Bottom),
        ]);
        Walk([
            new SKPoint(rect.Right, mid),
            new SKPoint(rect.Right, rect.Top + r),
            .. Corner(rect.Right - r, rect.Top + r, r, 0f, -90f),
            new SKPoint(topMid, rect.Top),
        ]);
        Walk([
            new SKPoint(rect.Right, mid),
            new SKPoint(rect.Right, rect.Bottom - r),
            .. Corner(rect.Right - r, rect.Bottom - r, r, 0f, 90f),
            new SKPoint(topMid, rect.Bottom),
        ]);
        return segments;
    }

    /// <summary>
    /// A straight segment drawn from both ends toward the middle: the trace's
    /// reach splits evenly between the endpoints.
    /// </summary>
    public static IReadOnlyList<(SKPoint From, SKPoint To)> TraceLine(SKPoint a, SKPoint b, float progress)
    {
        List<(SKPoint From, SKPoint To)> segments = new(2);
        if (a == b || progress <= 0f)
        {
            return segments;
        }

        // Each end covers half the length, so at progress one the two halves meet in the middle.
        float fraction = Math.Clamp(progress, 0f, 1f) / 2f;
        segments.Add((a, new SKPoint(a.X + (b.X - a.X) * fraction, a.Y + (b.Y - a.Y) * fraction)));
        segments.Add((b, new SKPoint(b.X + (a.X - b.X) * fraction, b.Y + (a.Y - b.Y) * fraction)));
        return segments;
    }

    /// <summary>
    /// An edge path walked from its first vertex, stopping in whichever
    /// segment the trace's reach ends in — exactly where the stroke tip is.
    /// </summary>
    public static IReadOnlyList<(SKPoint From, SKPoint To)> TracePath(IReadOnlyList<SKPoint> polyline, float progress)
    {
        List<(SKPoint From, SKPoint To)> segments = new();
        if (polyline.Count < 2 || progress <= 0f)
        {
            return segments;
        }

        float total = 0f;
        for (int i = 0; i + 1 < polyline.Count; i++)
        {
            total += Distance(polyline[i], polyline[i + 1]);
        }

        // A path whose points all coincide has no length to trace and yields nothing.
        if (total <= 0f)
        {
            return segments;
        }

        float reach = Math.Clamp(progress, 0f, 1f) * total;
        for (int i = 0; i + 1 < polyline.Count && reach > 0f; i++)
        {
            SKPoint from = polyline[i];
            SKPoint to = polyline[i + 1];
            float length = Distance(from, to);
            if (length <= 0f)
            {
                continue;
            }

            float fraction = Math.Min(1f, reach / length);
            segments.Add((from, new SKPoint(from.X + (to.X - from.X) * fraction, from.Y + (to.Y - from.Y) * fraction)));
            reach -= length;
        }

        return segments;
    }

    /// <summary>
    /// The length of one quarter of a rounded rectangle's outline, from a
    /// side's middle around one corner to the adjacent side's middle.
    /// </summary>
    public static float PenLength(SKRect rect, float radius)
    {
        // Example: a 100 by 40 rect with radius 10 gives 20 - 10 + 15.71 + 50 - 10 = 65.71.
        return rect.Height / 2f - radius + MathF.PI * radius / 2f + rect.Width / 2f - radius;
    }

    /// <summary>
    /// Points along a rounded corner's arc around (<paramref name="cx"/>,
    /// <paramref name="cy"/>), from just past <paramref name="fromDegrees"/>
    /// up to <paramref name="toDegrees"/>.
    /// </summary>
    public static SKPoint[] Corner(float cx, float cy, float radius, float fromDegrees, float toDegrees)
    {
        if (radius <= 0f)
        {
            return [];
        }

        const int Steps = CornerSteps;
        SKPoint[] points = new SKPoint[Steps];
        for (int i = 0; i < Steps; i++)
        {
            // Steps start at i + 1 so the first arc point is not a repeat of the straight run's
            // endpoint, and the last lands exactly on the end angle.
            float t = (i + 1f) / Steps;
            float degrees = fromDegrees + (toDegrees - fromDegrees) * t;
            float radians = degrees * MathF.PI / 180f;
            points[i] = new SKPoint(cx + radius * MathF.Cos(radians), cy + radius * MathF.Sin(radians));
        }

        return points;
    }

    /// <summary>Straight-line distance between two points.</summary>
    public static float Distance(SKPoint a, SKPoint b) => MathF.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
}
