using MongoDB.Bson;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Untyped access to <c>pl_service_area_city</c> — reads as <see cref="BsonDocument"/> with the
/// caller's projection.
/// </summary>
internal interface IServiceAreaCityRows
{
    /// <summary>
    /// Filter is passed straight through as a raw query; sortBy may be null, and at most limit rows
    /// return.
    /// </summary>
    Task<IReadOnlyList<BsonDocument>> FindAsync(BsonDocument filter, IReadOnlyList<string> fields,
        int limit, string? sortBy, CancellationToken ct);

    /// <summary>
    /// Returns the distinct combinations of the named fields among rows matching the filter.
    /// </summary>
    Task<IReadOnlyList<BsonDocument>> DistinctAsync(IReadOnlyList<string> fields, BsonDocument filter,
        CancellationToken ct);
}
