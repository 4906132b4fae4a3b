using Ixrito.Drayage.Application;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage;

/// <summary>
/// Loads the <see cref="StreetScene"/> around a clicked point from the backend
/// the map is already bound to — so the 3D street and the 2D map are reading the
/// same rows ("2D for legends/research and 3D for visualization").
/// </summary>
/// <remarks>
/// A small fixed radius: the renderer projects on a flat approximation that is
/// good at a block and wrecked at a county. Two layers only — buildings and
/// roads — because those are what make a place read as a place.
/// </remarks>
internal static class StreetSceneSource
{
    /// <summary>Half-width of the loaded window. ~800m across: a few blocks each way.</summary>
    public const double RadiusMetres = 400;

    /// <summary>Zoom to read at. Buildings only appear at 15 and local roads fill in by 13.</summary>
    public const int ReadZoom = 16;

    public static async Task<StreetScene> LoadAsync(MapService service, GeoPoint at, CancellationToken ct)
    {
        // The box runs from south-west to north-east corner, about 800 m on a side around the
        // clicked point.
        var south = StreetView.Offset(at, -400, -400);
        var north = StreetView.Offset(at, RadiusMetres, RadiusMetres);
        var box = new Ixrito.Application.GeoBounds(south.Longitude, south.Latitude, north.Longitude, north.Latitude);

        var buildings = new List<StreetBuilding>();
        // All three reads use ReadZoom, whatever zoom the 2D map is showing.
        foreach (var row in await service.BuildingsAsync(box, ReadZoom, ct).ConfigureAwait(false))
        {
            var props = BuildingFeatures.Properties(row.PropertiesJson);
            // Parsed with the invariant culture so "12.5" reads the same under any locale. A
            // missing or unparsable value gives a null height, not zero.
            double? height = props.TryGetValue("height_m", out var h)
                && double.TryParse(h, NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
                    ? m : null;
            // Empty parts are skipped: address plus city gives "12 Main St, Springfield", and a
            // city alone gives just the city.
            var address = string.Join(", ", new[] { props.GetValueOrDefault("address"), props.GetValueOrDefault("city") }
                .Where(x => x is { Length: > 0 })!);
            var shape = GeoJson.Parse(row.GeometryJson);
            var part = 0;
            foreach (var poly in shape.Polygons)
            {
                // Only the outer ring is kept and holes are dropped. A ring under three points
                // cannot enclose a footprint.
                if (poly.Count == 0 || poly[0].Count < 3) continue;
                var ring = poly[0];
                // A closing vertex repeats the first; leaving it in doubles every edge.
                if (ring.Count > 3 && ring[0] == ring[^1]) ring = ring.Take(ring.Count - 1).ToList();
                // A single-part footprint keeps the row id. Parts get "id#1", "id#2" and so on,
                // counting only the parts kept.
                buildings.Add(new StreetBuilding(
                    shape.Polygons.Count == 1 ? row.Id : $"{row.Id}#{++part}",
                    ring, height, address.Length > 0 ? address : null));
            }
        }

        var roads = new List<IReadOnlyList<GeoPoint>>();
        // Every class is read here regardless of its 2D zoom floor, so local roads appear in the
        // scene too.
        foreach (var cls in new[] { "primary", "secondary", "local" })
        {
            foreach (var row in await service.RoadsAsync(cls, box, ReadZoom, ct).ConfigureAwait(false))
                foreach (var line in GeoJson.Parse(row.GeometryJson).Lines)
                    if (line.Count >= 2) roads.Add(line);
        }

        return new StreetScene(at, buildings, roads);
    }
}
