/*
 * Maps yards and occupied yard positions between domain records and MongoDB documents.
 * MongoYardStore keeps yards in one collection and hands out sequential Y references from a
 * counter document. MongoYardPositionStore keeps one document per occupied position, keyed by yard
 * and position, and indexes unit numbers. Both stores take a connection string, fall back to a
 * resolved default database name, and only connect when a collection is first needed.
 */
using Ixrito.Drayage.Application;
using global::MongoDB.Bson;
using global::MongoDB.Bson.Serialization.Attributes;
using global::MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Ignoring extra elements lets stored documents carry fields not mapped here without failing
/// deserialization.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class YardPositionDocument
{
    /// <summary>
    /// DeleteAsync in the position store rebuilds this id as yardId:position, so it only finds
    /// documents whose Id follows that shape.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = "";

    [BsonElement("yardId")]
    public string YardId { get; set; } = "";

    [BsonElement("position")]
    public string Position { get; set; } = "";

    [BsonElement("unitNum")]
    public string UnitNum { get; set; } = "";

    /// <summary>
    /// Stored as the enum name text, for example "Container", so renaming an enum member breaks
    /// reading older documents back.
    /// </summary>
    [BsonElement("kind")]
    public string Kind { get; set; } = "Container";

    [BsonElement("gatedInAt")]
    public DateTime GatedInAt { get; set; }

    /// <summary>
    /// An unknown kind text falls back to Container instead of throwing. GatedInAt is labelled UTC
    /// before wrapping, so the resulting offset is zero.
    /// </summary>
    public YardPosition ToDomain() => new(YardId, Position, UnitNum,
        Enum.TryParse<YardUnitKind>(Kind, out var k) ? k : YardUnitKind.Container,
        new DateTimeOffset(DateTime.SpecifyKind(GatedInAt, DateTimeKind.Utc)));

    /// <summary>
    /// GatedInAt is stored as UtcDateTime, so a time gated in at 10:00 +02:00 is written as 08:00
    /// UTC.
    /// </summary>
    public static YardPositionDocument From(YardPosition p) => new()
    {
        Id = p.Id,
        YardId = p.YardId,
        Position = p.Position,
        UnitNum = p.UnitNum,
        Kind = p.Kind.ToString(),
        GatedInAt = p.GatedInAt.UtcDateTime
    };
}

/// <summary>
/// The yard registry in MongoDB, collection <c>yards</c>, with its reference counter in
/// <c>yard_numbers</c>. The database handle is <see cref="Lazy{T}"/>: MongoDB is never touched
/// until a member is used.
/// </summary>
public sealed class MongoYardStore : IYardStore
{
    private readonly Lazy<IMongoDatabase> _database;

    public MongoYardStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // A null or empty database argument falls back to the name resolved for "drayage"; a
        // non-empty one is used as given.
        var name = database is { Length: > 0 } ? database : Ixrito.Persistence.DocumentDatabaseName.Resolve("drayage");
        // The connection is opened on the first Value access, so constructing the store never
        // reaches the server.
        _database = new Lazy<IMongoDatabase>(() => global::Ixrito.Persistence.DocumentDatabase.Connect(connectionString, name));
    }

    private IMongoCollection<YardDocument> Collection => _database.Value.GetCollection<YardDocument>("yards");
    private IMongoCollection<BsonDocument> Numbers => _database.Value.GetCollection<BsonDocument>("yard_numbers");

    public async Task<IReadOnlyList<Yard>> ListAsync(CancellationToken ct = default)
    {
        var docs = await Collection.Find(FilterDefinition<YardDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public Task SaveAsync(Yard yard, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(yard);
        var document = YardDocument.From(yard);
        // The upsert inserts a yard whose Id is new and fully replaces one whose Id already
        // exists.
        return Collection.ReplaceOneAsync(y => y.Id == document.Id, document, new ReplaceOptions { IsUpsert = true }, ct);
    }

    /// <summary>
    /// Deleting an id that is not stored removes nothing and does not throw.
    /// </summary>
    public Task DeleteAsync(string id, CancellationToken ct = default) =>
        Collection.DeleteOneAsync(y => y.Id == id, ct);

    /// <summary>The next <c>Y</c> number — the same upsert counter the companion store uses, its own key.</summary>
    public async Task<string> NextReferenceAsync(CancellationToken ct = default)
    {
        // The find-and-increment with upsert is a single atomic server operation, so concurrent
        // callers get distinct numbers. The first call creates the counter as n = 1, and returning
        // the document after the update yields 1.
        var next = await Numbers.FindOneAndUpdateAsync(
            Builders<BsonDocument>.Filter.Eq("_id", "yard"),
            Builders<BsonDocument>.Update.Inc("n", 1),
            new FindOneAndUpdateOptions<BsonDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After }, ct).ConfigureAwait(false);
        // For example, n = 42 gives "Y-000042"; past six digits the code simply grows, so 1234567
        // gives "Y-1234567".
        return Format(next["n"].ToInt64());
    }

    /// <summary>The shared formatter for yard reference codes.</summary>
    internal static string Format(long n) => $"Y-{n:000000}";
}

/// <summary>
/// The positions currently inside yards (<c>yard_positions</c>). The _id is the composite
/// <c>YardId:Position</c> — saving is an upsert and deleting removes the position. UnitNum is indexed.
/// </summary>
public sealed class MongoYardPositionStore : IYardPositionStore
{
    private readonly Lazy<IMongoDatabase> _database;

    public MongoYardPositionStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var name = database is { Length: > 0 } ? database : Ixrito.Persistence.DocumentDatabaseName.Resolve("drayage");
        _database = new Lazy<IMongoDatabase>(() => global::Ixrito.Persistence.DocumentDatabase.Connect(connectionString, name));
    }

    private IMongoCollection<YardPositionDocument> Collection => _database.Value.GetCollection<YardPositionDocument>("yard_positions");

    public async Task<IReadOnlyList<YardPosition>> ListAsync(CancellationToken ct = default)
    {
        var docs = await Collection.Find(FilterDefinition<YardPositionDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public Task SaveAsync(YardPosition position, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(position);
        var document = YardPositionDocument.From(position);
        return Collection.ReplaceOneAsync(p => p.Id == document.Id, document, new ReplaceOptions { IsUpsert = true }, ct);
    }

    public Task DeleteAsync(string yardId, string position, CancellationToken ct = default)
    {
        // For example, yard "Y-000003" and position "A12" give the id "Y-000003:A12".
        var id = $"{yardId}:{position}";
        return Collection.DeleteOneAsync(p => p.Id == id, ct);
    }

    /// <summary>
    /// The index is ascending and not unique, so it speeds lookups by unit number but does not stop
    /// one unit appearing at two positions.
    /// </summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default) =>
        Collection.Indexes.CreateOneAsync(new CreateIndexModel<YardPositionDocument>(
            Builders<YardPositionDocument>.IndexKeys.Ascending(p => p.UnitNum)), cancellationToken: ct);
}
