using MongoDB.Bson;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// City-representative gazetteer rows, read as <see cref="BsonDocument"/> with the caller's projection.
/// </summary>
internal interface ICityRows
{
    /// <summary>
    /// Looks up city rows by place geoid, returning only the fields the caller names in its
    /// projection.
    /// </summary>
    Task<IReadOnlyList<BsonDocument>> FindAsync(IReadOnlyCollection<string> placeGeoids,
        IReadOnlyList<string> fields, CancellationToken ct);
    /// <summary>
    /// Same projection rules as the geoid lookup, but keyed by LOCODE.
    /// </summary>
    Task<IReadOnlyList<BsonDocument>> FindByLocodeAsync(IReadOnlyCollection<string> locodes,
        IReadOnlyList<string> fields, CancellationToken ct);
}
