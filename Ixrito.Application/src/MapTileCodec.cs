using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Application;

/// <summary>
/// Bridges the XYZ tiling of <c>IMapTileStore</c> and the flat per-location features of
/// <c>IGeometryStore</c> — the tile store for global/medium scales.
///
/// A tile is self-contained: its features are stored <b>clipped</b> to the tile's own bounds
/// (a query for one city never fans out to neighbouring tiles), with
/// coordinates <b>quantised</b> to a fixed 4096-unit tile grid
/// (MapLibre/MVT's coordinate scheme) and the whole JSON payload <b>gzipped</b>. Decoding maps a
/// tile back to ordinary <see cref="GeometryFeature"/>s, so tiled and legacy flat geometry feed
/// the same <c>IGeometryResolver</c> → <c>IGeometryRenderer</c> pipeline unchanged.
/// </summary>
public static class MapTileCodec
{
    /// <summary>Coordinate resolution within a tile: quantised values are integers in
    /// [0, <see cref="Extent"/>] per axis (MapLibre's convention).</summary>
    public const int Extent = 4096;

    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Geographic bounds of slippy-map tile (<paramref name="z"/>, <paramref name="x"/>,
    /// <paramref name="y"/>).</summary>
    public static GeoBounds Bounds(int z, int x, int y)
    {
        // n is the count of tiles per axis at zoom z; z = 2 gives 4, so tile x = 1 spans longitude
        // -90 to 0.
        var n = 1 << z;
        var west = (double)x / n * 360d - 180d;
        var east = (double)(x + 1) / n * 360d - 180d;
        var north = LatOf(y, n);
        // Row y+1's top edge is row y's bottom edge, since slippy y grows southward.
        var south = LatOf(y + 1, n);
        return new GeoBounds(west, south, east, north);
    }

    /// <summary>Latitude (degrees) of the top edge of slippy row <paramref name="y"/>
    /// (standard Web-Mercator tile math).</summary>
    private static double LatOf(int y, int n) =>
        Math.Atan(Math.Sinh(Math.PI * (1d - 2d * y / n))) * 180d / Math.PI;

    /// <summary>Maps a coordinate to its parent tile's <see cref="Extent"/> grid (un-clamped, so
    /// points just outside the tile still quantise consistently across a shared edge).</summary>
    public static (int Ix, int Iy) Quantise(double longitude, double latitude, int z, int x, int y)
    {
        var n = 1 << z;
        // Clamping to the Web-Mercator limit keeps tan and 1/cos finite; at ±90° the projected y
        // would be infinite and the int cast meaningless.
        var lat = Math.Clamp(latitude, -85.05112878, 85.05112878) * Math.PI / 180d;
        // Offsets are relative to the tile origin and stay unclamped, so a point just past the
        // east edge gives values above Extent, and the neighbour tile rounds the same position to
        // the matching grid line.
        var fx = (longitude + 180d) / 360d * n - x;
        var fy = (1d - Math.Log(Math.Tan(lat) + 1d / Math.Cos(lat)) / Math.PI) / 2d * n - y;
        // Rounding to the nearest grid unit bounds the round-trip error to half a unit, 1/8192 of
        // the tile width per axis.
        return ((int)Math.Round(fx * Extent), (int)Math.Round(fy * Extent));
    }

    /// <summary>Inverse of <see cref="Quantise"/>.</summary>
    public static (double Longitude, double Latitude) Dequantise(int ix, int iy, int z, int x, int y)
    {
        var n = 1 << z;
        var fx = x + (double)ix / Extent;
        var fy = y + (double)iy / Extent;
        var lng = fx / n * 360d - 180d;
        var lat = Math.Atan(Math.Sinh(Math.PI * (1d - 2d * fy / n))) * 180d / Math.PI;
        return (lng, lat);
    }

    /// <summary>
    /// Encodes a tile's features to a gzipped, compact JSON blob: an array of
    /// <c>{i,n?,p?,c,g}</c> where <c>g</c> is an array of parts and each part is an array of
    /// alternating <c>[x,y,x,y,…]</c> integers in the parent tile's <see cref="Extent"/> grid.
    /// </summary>
    public static byte[] Encode(MapTile tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        using var ms = new MemoryStream();
        // The GZip stream must be disposed before ToArray to flush its footer; leaveOpen keeps the
        // MemoryStream usable afterwards.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        using (var writer = new Utf8JsonWriter(gz))
        {
            writer.WriteStartArray();
            foreach (var f in tile.Features)
            {
                writer.WriteStartObject();
                writer.WriteString("i", f.Id);
                // Null name and properties are left out rather than written as null, keeping the
                // payload compact; Decode treats absence as null.
                if (f.Name is not null) writer.WriteString("n", f.Name);
                if (f.PropertiesJson is not null) writer.WriteString("p", f.PropertiesJson);
                writer.WriteBoolean("c", f.Closed);
                writer.WriteStartArray("g");
                foreach (var part in f.Parts)
                {
                    writer.WriteStartArray();
                    foreach (var (ix, iy) in part) { writer.WriteNumberValue(ix); writer.WriteNumberValue(iy); }
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        return ms.ToArray();
    }

    /// <summary>Decodes a blob produced by <see cref="Encode"/> back into a <see cref="MapTile"/>.</summary>
    public static MapTile Decode(string set, int z, int x, int y, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        using var ms = new MemoryStream(bytes);
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var doc = JsonDocument.Parse(gz);
        var features = new List<MapTileFeature>();
        foreach (var f in doc.RootElement.EnumerateArray())
        {
            var parts = new List<IReadOnlyList<(int Ix, int Iy)>>();
            foreach (var part in f.GetProperty("g").EnumerateArray())
            {
                var coords = part.EnumerateArray().Select(v => v.GetInt32()).ToArray();
                // An odd-length array drops its trailing value, since integer division pairs only
                // complete x,y couples.
                var pts = new (int Ix, int Iy)[coords.Length / 2];
                for (var i = 0; i < pts.Length; i++) pts[i] = (coords[2 * i], coords[2 * i + 1]);
                parts.Add(pts);
            }
            features.Add(new MapTileFeature(
                f.GetProperty("i").GetString() ?? "",
                f.TryGetProperty("n", out var n) ? n.GetString() : null,
                f.TryGetProperty("p", out var p) ? p.GetString() : null,
                parts,
                f.TryGetProperty("c", out var c) && c.GetBoolean()));
        }
        return new MapTile(set, z, x, y, features);
    }

    /// <summary>
    /// Reconstitute a tile as ordinary flat <see cref="GeometryFeature"/>s (dequantised, GeoJSON
    /// coordinate pairs, per-feature bounds) ready for the resolver → renderer pipeline. Features
    /// left empty by clipping are dropped.
    /// </summary>
    public static IReadOnlyList<GeometryFeature> ToFeatures(MapTile tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        var result = new List<GeometryFeature>(tile.Features.Count);
        foreach (var f in tile.Features)
        {
            if (f.Parts.Count == 0) continue;
            // Bounds start inverted so the first dequantised point replaces all four; the skip
            // above ensures at least one part exists, though an empty part would leave them
            // inverted.
            var west = 180d; var south = 90d; var east = -180d; var north = -90d;
            // Capacity is a rough guess of about 24 characters per coordinate pair plus the type
            // header, sized to avoid regrowth.
            var coords = new StringBuilder(64 + f.Parts.Sum(p => p.Count) * 24);
            // A closed feature is always a Polygon, even with one part; open features choose
            // LineString or MultiLineString by part count.
            coords.Append(f.Closed ? "{\"type\":\"Polygon\",\"coordinates\":[" :
                                     (f.Parts.Count == 1 ? "{\"type\":\"LineString\",\"coordinates\":" : "{\"type\":\"MultiLineString\",\"coordinates\":["));
            for (var pi = 0; pi < f.Parts.Count; pi++)
            {
                if (pi > 0) coords.Append(',');
                coords.Append('[');
                var part = f.Parts[pi];
                for (var i = 0; i < part.Count; i++)
                {
                    var (lng, lat) = Dequantise(part[i].Ix, part[i].Iy, tile.Z, tile.X, tile.Y);
                    if (lng < west) west = lng; if (lng > east) east = lng;
                    if (lat < south) south = lat; if (lat > north) north = lat;
                    if (i > 0) coords.Append(',');
                    // Invariant culture keeps the decimal point a dot whatever the server locale;
                    // seven decimals is about 1 cm of latitude, finer than one grid unit.
                    coords.Append('[').Append(lng.ToString("0.#######", CultureInfo.InvariantCulture))
                          .Append(',').Append(lat.ToString("0.#######", CultureInfo.InvariantCulture)).Append(']');
                }
                // GeoJSON polygon rings must repeat their first position at the end; the stored
                // ring may omit it, so the first point is appended only when the last differs, to
                // avoid a duplicate closing vertex.
                if (f.Closed && part.Count > 0 && (part[0].Ix != part[^1].Ix || part[0].Iy != part[^1].Iy))
                {
                    var (lng, lat) = Dequantise(part[0].Ix, part[0].Iy, tile.Z, tile.X, tile.Y);
                    coords.Append(",[").Append(lng.ToString("0.#######", CultureInfo.InvariantCulture))
                          .Append(',').Append(lat.ToString("0.#######", CultureInfo.InvariantCulture)).Append(']');
                }
                coords.Append(']');
            }
            // Polygon and MultiLineString opened an outer bracket that a single LineString never
            // did, so this condition must mirror the opening choice above.
            coords.Append(f.Closed || f.Parts.Count > 1 ? "]}" : "}");
            result.Add(new GeometryFeature(f.Id, f.Name, new GeoBounds(west, south, east, north),
                coords.ToString(), f.PropertiesJson));
        }
        return result;
    }
}
