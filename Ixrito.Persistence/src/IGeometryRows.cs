using MongoDB.Bson;
namespace Ixrito.Persistence;

/// <summary>Reads rows of a reference collection by key field.</summary>
internal interface IGeometryRows
{
    Task<IReadOnlyList<BsonDocument>> FindAsync(string collection, string keyField, IReadOnlyList<string> keys, IReadOnlyList<string> fields, CancellationToken ct);
}
