/*
 * Maps orders between the domain `Order` and a MongoDB document, and stores one document per order
 * in the "orders" collection. References come from `NextReferenceAsync`, which atomically bumps a
 * counter document in "order_numbers" and formats the number as O-nnnnnn. `SaveAsync` then inserts
 * when `create` is true, turning a duplicate key into `OrderRefTakenException`; otherwise it
 * replaces the document with that reference. Both collections share one lazily opened database,
 * and change times are written and read as UTC.
 */
using System.Collections.Generic;

using Ixrito.Drayage.Application;
using Ixrito.Persistence;

using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

using MongoDB.Driver;

/// <summary>An order as MongoDB holds it: the <c>O-nnnnnn</c> reference as
/// <c>_id</c>, the booking reference and customer inlined, the parties as an
/// array — the whole aggregate one read.</summary>
[BsonIgnoreExtraElements]
public sealed class OrderDocument
{
    /// <summary>
    /// Holds the order reference and is the document key, so inserting a second order with the same
    /// reference fails as a duplicate key.
    /// </summary>
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("bookingRef")] public string BookingRef { get; set; } = "";
    [BsonElement("customerOrganizationId")]
    public string CustomerOrganizationId { get; set; } = "";
    /// <summary>
    /// The stored element names differ from the property names; renaming the element strings would
    /// leave existing documents' container lines unread.
    /// </summary>
    [BsonElement("containerLine1Id")] public string ContainerLineId { get; set; } = "";
    [BsonElement("containerLine2Id")] public string SecondContainerLineId { get; set; } = "";
    [BsonElement("laneCode")] public string? LaneCode { get; set; }
    [BsonElement("changedAt")]
    public DateTime? ChangedAt { get; set; }
    [BsonElement("parties")] public List<PartyDocument> Parties { get; set; } = [];

    /// <summary>Rehydrates the order, reading the stored change time as
    /// UTC.</summary>
    public Order ToDomain() => new(
        Id, BookingRef, CustomerOrganizationId,
        LaneCode, ContainerLineId, SecondContainerLineId,
        ChangedAt is { } at ? new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)) : null,
        [.. Parties.Select(p => new RecordParty(p.Role, p.OrganizationId, p.ContactId))]);

    /// <summary>
    /// The offset is folded into UTC: 10:00 at +02:00 is stored as 08:00.
    /// </summary>
    public static OrderDocument From(Order o) => new()
    {
        Id = o.Ref,
        BookingRef = o.BookingRef,
        CustomerOrganizationId = o.CustomerOrganizationId,
        LaneCode = o.LaneCode,
        ContainerLineId = o.ContainerLineId,
        SecondContainerLineId = o.SecondContainerLineId,
        ChangedAt = o.ChangedAt?.UtcDateTime,
        Parties = [.. o.PartyList.Select(p => new PartyDocument
        {
            Role = p.Role, OrganizationId = p.OrganizationId, ContactId = p.ContactId
        })],
    };
}

/// <summary>The order record over MongoDB: the aggregate per document, the
/// <c>O-nnnnnn</c> reference from an upserted counter document. Owns its
/// database (<c>drayage</c> unless one is passed in).</summary>
public sealed class MongoOrderStore : IOrderStore
{
    private readonly Lazy<IMongoDatabase> _database;

    public MongoOrderStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // An empty database name is treated like null and falls back to the resolved "drayage"
        // name.
        DatabaseName = database is { Length: > 0 }
            ? database
            : DocumentDatabaseName.Resolve("drayage");
        var name = DatabaseName;
        _database = new Lazy<IMongoDatabase>(() => DocumentDatabase.Connect(connectionString, name));
    }

    /// <summary>The database this store opens (the one passed in, else the
    /// resolved owning name <c>drayage</c>).</summary>
    public string DatabaseName { get; }

    private IMongoCollection<OrderDocument> Orders =>
        _database.Value.GetCollection<OrderDocument>("orders");

    private IMongoCollection<BsonDocument> Numbers => _database.Value.GetCollection<BsonDocument>("order_numbers");

    public async Task<Order?> GetAsync(string reference, CancellationToken ct = default)
    {
        // A blank reference returns null without querying.
        if (string.IsNullOrWhiteSpace(reference)) return null;
        var document = await Orders.Find(o => o.Id == reference).FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        return document?.ToDomain();
    }

    public async Task<IReadOnlyList<Order>> ListAsync(CancellationToken ct = default)
    {
        // Descending `_id` puts the newest reference first; zero padding makes string order follow
        // number order for six-digit numbers, so O-000010 sorts before O-000009.
        var documents = await Orders.Find(Builders<OrderDocument>.Filter.Empty)
            .Sort(Builders<OrderDocument>.Sort.Descending(o => o.Id)).ToListAsync(ct)
            .ConfigureAwait(false);
        return [.. documents.Select(d => d.ToDomain())];
    }

    public async Task SaveAsync(Order order, bool create, CancellationToken ct = default)
    {
        var document = OrderDocument.From(order);
        // The insert relies on the `_id` unique key to reject a reference that is already taken.
        if (create)
        {
            try { await Orders.InsertOneAsync(document, cancellationToken: ct).ConfigureAwait(false); }
            catch (MongoWriteException e) when (e.WriteError.Category == ServerErrorCategory.DuplicateKey)
            {
                throw new OrderRefTakenException();
            }
        }
        else
        {
            // No upsert is set, so replacing a reference that has no stored document writes
            // nothing.
            await Orders.ReplaceOneAsync(o => o.Id == order.Ref, document, cancellationToken: ct)
                .ConfigureAwait(false);
        }
    }

    public Task DeleteAsync(string reference, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        // Deletes at most one document; a reference with no match is not an error.
        return Orders.DeleteOneAsync(o => o.Id == reference, ct);
    }

    public async Task<string> NextReferenceAsync(CancellationToken ct = default)
    {
        var counters = Numbers;
        // The increment and upsert are one atomic server operation, so concurrent callers get
        // distinct numbers. The first call creates {_id: "order", n: 1} and, because
        // `ReturnDocument.After` is set, returns 1, which gives O-000001.
        var next = await counters.FindOneAndUpdateAsync(
            Builders<BsonDocument>.Filter.Eq("_id", "order"),
            Builders<BsonDocument>.Update.Inc("n", 1),
            new FindOneAndUpdateOptions<BsonDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After },
            ct).ConfigureAwait(false);
        return Format(next["n"].ToInt64());
    }

    /// <summary>The reference shape: <c>O-nnnnnn</c>.</summary>
    internal static string Format(long n) => $"O-{n:000000}";

    /// <summary>Indexes on booking reference and customer, beside the key
    /// index <c>_id</c> owns; create-if-missing.</summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default) =>
        Orders.Indexes.CreateManyAsync(
            [
                new CreateIndexModel<OrderDocument>(
                    Builders<OrderDocument>.IndexKeys.Ascending(o => o.BookingRef)),
                new CreateIndexModel<OrderDocument>(
                    Builders<OrderDocument>.IndexKeys.Ascending(o => o.CustomerOrganizationId)),
            ],
            ct);
}
