/*
 * Turns a GeoJSON geometry object, given as a string, into a GeoShape, and reports any malformed
 * input as a FormatException. Parse checks the root object and its type name, then picks the
 * nesting depth for that type and descends through Lines, Positions and Position. Each of those
 * checks that its element is an array before going one level deeper. Each result fills only one of
 * the GeoShape's point, line or polygon lists.
 */
using System.Text.Json;

namespace Ixrito;

public static class GeoJson
{
    /// <summary>
    /// Matched ordinally, so "point" or "Polygon " is rejected; GeometryCollection is left out and
    /// gets its own message before this list is consulted.
    /// </summary>
    private static readonly string[] Families =
        ["Point", "MultiPoint", "LineString", "MultiLineString", "Polygon", "MultiPolygon"];

    public static GeoShape Parse(string geometryJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(geometryJson);
        // JSON syntax errors surface as FormatException too, so callers catch one exception type
        // for every bad input.
        using var document = ParseDocument(geometryJson);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new FormatException($"GeoJSON geometry must be an object; found {root.ValueKind}.");
        if (!root.TryGetProperty("type", out var typeElement) ||
            typeElement.ValueKind != JsonValueKind.String)
            throw new FormatException("GeoJSON geometry has no string 'type'.");

        var type = typeElement.GetString()!;
        // These checks must run before the Families lookup, or these types would get only the
        // generic "not a geometry type" message.
        if (type is "Feature" or "FeatureCollection")
            throw new FormatException($"'{type}' is not a geometry; pass its 'geometry' member.");
        if (type == "GeometryCollection")
            throw new FormatException("GeometryCollection is not drawn: no reference loader writes one, and the map draws one shape per feature.");
        if (!Families.Contains(type, StringComparer.Ordinal))
            throw new FormatException($"'{type}' is not a GeoJSON geometry type.");
        if (!root.TryGetProperty("coordinates", out var coordinates) ||
            coordinates.ValueKind != JsonValueKind.Array)
            throw new FormatException($"{type} has no 'coordinates' array.");

        // The default arm is reached only by MultiPolygon, since the Families check ruled out
        // every other name. Polygon [[[0,0],[1,0],[1,1],[0,0]]] yields one polygon holding one
        // ring of four points.
        return type switch
        {
            "Point" => new GeoShape(type, [Position(coordinates, type)], [], []),
            "MultiPoint" => new GeoShape(type, Positions(coordinates, type), [], []),
            "LineString" => new GeoShape(type, [], [Positions(coordinates, type)], []),
            "MultiLineString" => new GeoShape(type, [], Lines(coordinates, type), []),
            "Polygon" => new GeoShape(type, [], [], [Lines(coordinates, type)]),
            _ => new GeoShape(type, [], [], coordinates.EnumerateArray()
                .Select(p => Lines(p, type)).ToArray()),
        };
    }

    private static JsonDocument ParseDocument(string json)
    {
        try { return JsonDocument.Parse(json); }
        catch (JsonException thrown)
        {
            throw new FormatException($"GeoJSON geometry is not valid JSON: {thrown.Message}", thrown);
        }
    }

    private static IReadOnlyList<IReadOnlyList<GeoPoint>> Lines(JsonElement lines, string type)
    {
        if (lines.ValueKind != JsonValueKind.Array)
            throw new FormatException($"{type}: expected an array of lines, found {lines.ValueKind}.");
        // Empty arrays pass through as empty lists, since no ring or line length is checked.
        return lines.EnumerateArray().Select(l => Positions(l, type)).ToArray();
    }

    private static IReadOnlyList<GeoPoint> Positions(JsonElement positions, string type)
    {
        if (positions.ValueKind != JsonValueKind.Array)
            throw new FormatException($"{type}: expected an array of positions, found {positions.ValueKind}.");
        return positions.EnumerateArray().Select(p => Position(p, type)).ToArray();
    }

    private static GeoPoint Position(JsonElement position, string type)
    {
        if (position.ValueKind != JsonValueKind.Array)
            throw new FormatException($"{type}: a position must be an array, found {position.ValueKind}.");
        // Ordinates past the second, such as altitude, are ignored.
        var ordinates = position.GetArrayLength();
        if (ordinates < 2)
            throw new FormatException($"{type}: a position needs [longitude, latitude]; found {ordinates} ordinate(s).");
        var longitude = position[0];
        var latitude = position[1];
        if (longitude.ValueKind != JsonValueKind.Number || latitude.ValueKind != JsonValueKind.Number)
            throw new FormatException($"{type}: a position's ordinates must be numbers.");
        // GeoJSON lists longitude first, so the order is swapped here: [10.5, 52.1] passes
        // latitude 52.1 first and longitude 10.5 second.
        return new GeoPoint(latitude.GetDouble(), longitude.GetDouble());
    }
}
