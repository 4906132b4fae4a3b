using System.Collections.Generic;
using SkiaSharp;

namespace Ixrito.Reveal;

/// <summary>A connection drawn between two nodes.</summary>
/// <param name="Polyline">
/// The edge's points in focal space. Usually two connection points, but a layout that
/// bends an edge around a node contributes the interior waypoints too; revealing around
/// the bend is what keeps such an edge out of the middle of nodes between its ends.
/// </param>
public sealed record RevealEdge(
    string Id,
    string FromId,
    string ToId,
    IReadOnlyList<SKPoint> Polyline);
