using System.Globalization;

namespace Ixrito.Application;

/// <summary>
/// Slippy-map tile keys ("z/x/y"): the id of a stored map tile, and the keys a reference row
/// carries per keyed zoom so that a viewport read matches keys instead of scanning rows.
/// </summary>
public static class TileKey
{
    /// <summary>The zooms rows are keyed at when a collection declares none of its own.</summary>
    public static readonly IReadOnlyList<int> KeyedZooms = [6, 9, 13];

    /// <summary>The key of tile (<paramref name="z"/>, <paramref name="x"/>, <paramref name="y"/>).</summary>
    public static string Of(int z, int x, int y) =>
        string.Create(CultureInfo.InvariantCulture, $"{z}/{x}/{y}");

    /// <summary>The row field holding a row's tile keys at <paramref name="keyZoom"/>.</summary>
    public static string Field(int keyZoom) =>
        string.Create(CultureInfo.InvariantCulture, $"tiles_z{keyZoom}");

    /// <summary>
    /// The keyed zoom a read at view <paramref name="zoom"/> matches on: the deepest keyed zoom
    /// not deeper than the view, or the shallowest when the view is above them all.
    /// </summary>
    public static int KeyZoomFor(int zoom, IReadOnlyList<int> keyedZooms)
    {
        if (keyedZooms.Count == 0) throw new ArgumentException("No keyed zooms are declared.", nameof(keyedZooms));
        var below = keyedZooms.Where(k => k <= zoom).ToList();
        return below.Count > 0 ? below.Max() : keyedZooms.Min();
    }

    /// <summary>The keys of every tile at <paramref name="z"/> that the bounds touch.</summary>
    public static IReadOnlyList<string> Covering(GeoBounds bounds, int z)
    {
        var (x0, y0) = TileOf(bounds.West, bounds.North, z);
        var (x1, y1) = TileOf(bounds.East, bounds.South, z);
        var keys = new List<string>((x1 - x0 + 1) * (y1 - y0 + 1));
        for (var x = x0; x <= x1; x++)
            for (var y = y0; y <= y1; y++)
                keys.Add(Of(z, x, y));
        return keys;
    }

    // Web-Mercator tile of a point, clamped to the tile grid of zoom z.
    private static (int X, int Y) TileOf(double longitude, double latitude, int z)
    {
        var n = 1 << z;
        var lat = Math.Clamp(latitude, -85.05112878, 85.05112878) * Math.PI / 180d;
        var x = (int)Math.Floor((longitude + 180d) / 360d * n);
        var y = (int)Math.Floor((1d - Math.Log(Math.Tan(lat) + 1d / Math.Cos(lat)) / Math.PI) / 2d * n);
        return (Math.Clamp(x, 0, n - 1), Math.Clamp(y, 0, n - 1));
    }
}
