namespace Ixrito;

/// <summary>
/// The map's projection, which is Web Mercator (EPSG:3857): the only thing a
/// tile server and a tap on a tile will ever agree on, since both are always a
/// 256-pixel square of it. Plain geometry - nothing reaches for it until there
/// is a map to draw.
/// </summary>
public static class WebMercator
{
    /// <summary>A tile's edge in pixels. Fixed, so it needs no argument.</summary>
    public const double TileSize = 256;

    /// <summary>
    /// The highest latitude the projection reaches, where the map becomes
    /// square; latitudes beyond it are clamped to it.
    /// </summary>
    public const double MaxLatitude = 85.0511287798066;

    /// <summary>The circumference of the spheroid the projection stretches over, in metres.</summary>
    public const double EarthCircumference = 40_075_016.68557849;

    public const double MetresPerMile = 1609.344;

    public const double FeetPerMile = 5280;

    public const double MetresPerFoot = 0.3048;

    /// <summary>
    /// The edge of the whole map, in pixels, at a (whole or fractional) zoom.
    /// At zoom 0 the world is one tile; each level deeper doubles the edge.
    /// </summary>
    public static double WorldSize(double zoom) => TileSize * Math.Pow(2, zoom);

    /// <summary>
    /// A place's pixel at a zoom, with the world's top-left as the origin.
    /// x runs with longitude; y runs the other way, north first.
    /// </summary>
    public static (double X, double Y) Project(GeoPoint p, double zoom)
    {
        var size = WorldSize(zoom);
        // Clamping keeps Sin(lat) away from ±1, where the logarithm below would be infinite.
        var lat = Math.Clamp(p.Latitude, -MaxLatitude, MaxLatitude) * Math.PI / 180;
        // Longitude -180 maps to x = 0 and +180 to x = size. Values outside that range are not
        // clamped and fall off the map.
        var x = (p.Longitude + 180) / 360 * size;
        // At latitude 0 the log term is 0, so y is exactly half the world size. At the clamped
        // limit y reaches 0 or size, which is why the map is square there.
        var y = (0.5 - Math.Log((1 + Math.Sin(lat)) / (1 - Math.Sin(lat))) / (4 * Math.PI)) * size;
        return (x, y);
    }

    /// <summary>The inverse of <see cref="Project"/>.</summary>
    public static GeoPoint Unproject(double x, double y, double zoom)
    {
        var size = WorldSize(zoom);
        var lon = x / size * 360 - 180;
        // north runs from π at y = 0 down to -π at y = size, and atan(sinh) turns it back into a
        // latitude.
        var north = Math.PI - 2 * Math.PI * y / size;
        return new GeoPoint(180 / Math.PI * Math.Atan(Math.Sinh(north)), lon);
    }

    /// <summary>
    /// How many metres one pixel covers on the ground at a zoom and latitude -
    /// fewer towards the poles, where the projection stretches the ground
    /// most. Drives the metric scale bar.
    /// </summary>
    public static double MetresPerPixel(double latitude, double zoom) =>
        EarthCircumference * Math.Cos(latitude * Math.PI / 180) / WorldSize(zoom);

    /// <summary>
    /// The distance between two places, in miles, by the great-circle route
    /// on a sphere of <see cref="EarthCircumference"/> - the same sphere
    /// <see cref="Circle"/> draws on.
    /// </summary>
    public static double MilesBetween(GeoPoint a, GeoPoint b)
    {
        var dLat = (b.Latitude - a.Latitude) * Math.PI / 180;
        var dLon = (b.Longitude - a.Longitude) * Math.PI / 180;
        var s = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(a.Latitude * Math.PI / 180) * Math.Cos(b.Latitude * Math.PI / 180)
            * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // The sphere radius is the circumference / 2π in miles, about 3963.19. The Min guards Asin
        // against rounding that pushes Sqrt(s) past 1.
        return EarthCircumference / MetresPerMile / (2 * Math.PI) * 2 * Math.Asin(Math.Min(1, Math.Sqrt(s)));
    }

    /// <summary>
    /// A circle of the given radius round a point, as the ring of places it
    /// passes through - for a range or an orbit, which is a circle on the
    /// ground, drawn as the polyline it is.
    /// </summary>
    public static GeoPoint[] Circle(GeoPoint centre, double miles, int segments = 72)
    {
        // Turns miles into an angle in radians at the sphere's centre. For example, 10 miles /
        // 3963.19 ≈ 0.002523 rad.
        var radius = miles / (EarthCircumference / MetresPerMile / (2 * Math.PI));
        var lat = centre.Latitude * Math.PI / 180;
        var lon = centre.Longitude * Math.PI / 180;
        // The array has one more point than segments because the last point repeats the first at
        // bearing 2π, which closes the polyline.
        var ring = new GeoPoint[segments + 1];
        for (var i = 0; i <= segments; i++)
        {
            var bearing = 2 * Math.PI * i / segments;
            var pLat = Math.Asin(Math.Sin(lat) * Math.Cos(radius)
                + Math.Cos(lat) * Math.Sin(radius) * Math.Cos(bearing));
            var pLon = lon + Math.Atan2(
                Math.Sin(bearing) * Math.Sin(radius) * Math.Cos(lat),
                Math.Cos(radius) - Math.Sin(lat) * Math.Sin(pLat));
            // Longitudes are not wrapped, so a ring that crosses the antimeridian can hold values
            // beyond ±180.
            ring[i] = new GeoPoint(pLat * 180 / Math.PI, pLon * 180 / Math.PI);
        }

        return ring;
    }
}
