using Ixrito.Application;
using Ixrito.Persistence;
using MongoDB.Bson;

namespace Ixrito.Drayage.Storage;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>
/// A road feature on disk is a geometry and a properties document, and the tile store hands
/// back both: the shared geometry record and the properties JSON. Parse the JSON once per
/// feature, here, where the bytes arrive -- every layer above reads its one collection's
/// vocabulary off the parsed document rather than reparsing per layer or re-walking the JSON
/// per field.
/// </summary>
internal sealed class TileRoadRows(IGeometryTiles tiles) : IRoadRows
{
    public async Task<IReadOnlyList<RoadRow>> InViewportAsync(
        string collection,
        GeoBounds viewport,
        int zoom,
        IReadOnlyList<string> fields,
        CancellationToken ct)
    {
        // The field list goes to the tile store so only the properties this layer maps are
        // fetched.
        var found = await tiles.InViewportAsync(collection, viewport, zoom, fields, ct)
            .ConfigureAwait(false);
        // An empty or null properties string yields an empty document rather than a parse, so
        // every mapper can look fields up without a null check and simply finds them absent.
        return found
            .Select(g => new RoadRow(
                g,
                g.PropertiesJson is { Length: > 0 }
                    ? BsonDocument.Parse(g.PropertiesJson)
                    : []))
            .ToList();
    }
}
