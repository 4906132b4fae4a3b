using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>The cities collection read seam. The default <see cref="MongoCityRows"/> projects only the requested
/// fields, server-side.</summary>
internal interface ICityRows
{
    /// <summary>Batched by place GeoID — one round trip for a whole result set, never one per row.</summary>
    Task<IReadOnlyList<BsonDocument>> FindAsync(IReadOnlyCollection<string> placeGeoids, IReadOnlyList<string> fields, CancellationToken ct);

    /// <summary>By UN/LOCODE — primary or any alternate — projected to the requested fields.</summary>
    Task<IReadOnlyList<BsonDocument>> FindByLocodeAsync(IReadOnlyCollection<string> locodes, IReadOnlyList<string> fields, CancellationToken ct);
}

/// <summary>
/// The collection is resolved on the first query, not at construction.
/// </summary>
internal sealed class MongoCityRows(Lazy<IMongoCollection<BsonDocument>> rows) : ICityRows
{
    /// <summary>
    /// Each field becomes an inclusion, and _id is returned as well by default. An empty identifier
    /// set returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<BsonDocument>> FindAsync(IReadOnlyCollection<string> placeGeoids, IReadOnlyList<string> fields, CancellationToken ct) =>
        await rows.Value.Find(Builders<BsonDocument>.Filter.In("place_geoid", placeGeoids))
            .Project(new BsonDocument(fields.Select(f => new BsonElement(f, 1))))
            .ToListAsync(ct).ConfigureAwait(false);

    public async Task<IReadOnlyList<BsonDocument>> FindByLocodeAsync(IReadOnlyCollection<string> locodes, IReadOnlyList<string> fields, CancellationToken ct)
    {
        // A row matches when its primary code or any alternate is in the set. One query returns
        // each row once, even if it matches both ways.
        var either = Builders<BsonDocument>.Filter.In("locode", locodes) | Builders<BsonDocument>.Filter.AnyIn("locode_alternates", locodes);
        return await rows.Value.Find(either)
            .Project(new BsonDocument(fields.Select(f => new BsonElement(f, 1))))
            .ToListAsync(ct).ConfigureAwait(false);
    }
}
