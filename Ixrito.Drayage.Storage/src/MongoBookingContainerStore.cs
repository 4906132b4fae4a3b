/*
 * Stores booking containers in the "booking_containers" collection, one document per container
 * keyed by its Id. The database name is settled in the constructor, but the connection opens only
 * on first collection access through a Lazy, so building the store does no I/O. SaveAsync upserts
 * by Id, ListAsync returns every container in no set order, and DeleteForBookingAsync removes all
 * containers of one booking, a lookup served by the BookingRef index that EnsureIndexesAsync
 * creates.
 */
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

[BsonIgnoreExtraElements]
public sealed class BookingContainerDocument
{
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("bookingRef")] public string BookingRef { get; set; } = "";
    [BsonElement("seq")] public int Seq { get; set; }
    [BsonElement("size")] public string Size { get; set; } = "";
    [BsonElement("number")] public string Number { get; set; } = "";

    public BookingContainer ToDomain() => new(BookingRef, Seq, Size, Number, Id);

    public static BookingContainerDocument From(BookingContainer c) => new()
    {
        Id = c.Id,
        BookingRef = c.BookingRef,
        Seq = c.Seq,
        Size = c.Size,
        Number = c.Number,
    };
}

public sealed class MongoBookingContainerStore : IBookingContainerStore
{
    private readonly Lazy<IMongoDatabase> _database;

    public MongoBookingContainerStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // A null or empty name falls back to the resolved "drayage" database. A whitespace-only
        // name has length above zero and is kept.
        DatabaseName = (database is { Length: > 0 } d) ? d : DocumentDatabaseName.Resolve("drayage");
        // Copying to a local lets the lambda capture only the string rather than the instance.
        var name = DatabaseName;
        _database = new Lazy<IMongoDatabase>(() => DocumentDatabase.Connect(connectionString, name));
    }

    public string DatabaseName { get; }
    private IMongoCollection<BookingContainerDocument> Containers => _database.Value.GetCollection<BookingContainerDocument>("booking_containers");

    public async Task<IReadOnlyList<BookingContainer>> ListAsync(CancellationToken ct = default)
    {
        var documents = await Containers.Find(MongoDB.Driver.Builders<BookingContainerDocument>.Filter.Empty)
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. documents.Select(d => d.ToDomain())];
    }

    public Task SaveAsync(BookingContainer container, CancellationToken ct = default)
    {
        var document = BookingContainerDocument.From(container);
        // Upsert inserts when no document has this Id; otherwise it replaces the stored one
        // wholesale, so fields are never merged.
        return Containers.ReplaceOneAsync(c => c.Id == document.Id, document, new ReplaceOptions { IsUpsert = true }, ct);
    }

    public Task DeleteForBookingAsync(string reference, CancellationToken ct = default) =>
        Containers.DeleteManyAsync(c => c.BookingRef == reference, ct);

    internal Task EnsureIndexesAsync(CancellationToken ct = default) =>
        Containers.Indexes.CreateOneAsync(
            new CreateIndexModel<BookingContainerDocument>(MongoDB.Driver.Builders<BookingContainerDocument>.IndexKeys.Ascending(c => c.BookingRef)),
            null, ct);
}
