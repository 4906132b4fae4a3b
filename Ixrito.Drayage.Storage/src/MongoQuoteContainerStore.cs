using System.Linq.Expressions;
using Ixrito.Drayage.Application;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// One document per container line of a quote, kept OFF the quote document. A line lives exactly
/// as long as its quote does (<see cref="MongoQuoteContainerStore.DeleteForQuoteAsync"/>).
/// </summary>
[BsonIgnoreExtraElements]
public sealed class QuoteContainerDocument
{
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("quoteRef")] public string QuoteRef { get; set; } = "";
    [BsonElement("seq")] public int Seq { get; set; }
    [BsonElement("size")] public string Size { get; set; } = "";
    /// <summary>
    /// A stored line missing the qty field reads as one container, not zero.
    /// </summary>
    [BsonElement("qty")] public int Qty { get; set; } = 1;
    [BsonElement("note")] public string Note { get; set; } = "";

    /// <summary>
    /// The id is not passed on, so the domain object has to derive it; a saved line's id is taken
    /// from c.Id.
    /// </summary>
    public QuoteContainer ToDomain() => new(QuoteRef, Seq, Size, Qty, Note);

    public static QuoteContainerDocument From(QuoteContainer c) => new()
    {
        Id = c.Id,
        QuoteRef = c.QuoteRef,
        Seq = c.Seq,
        Size = c.Size,
        Qty = c.Qty,
        Note = c.Note
    };
}

public sealed class MongoQuoteContainerStore : IQuoteContainerStore
{
    private readonly Lazy<IMongoDatabase> _database;

    public MongoQuoteContainerStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        DatabaseName = database is { Length: > 0 } d ? d : Persistence.DocumentDatabaseName.Resolve("drayage");
        var name = DatabaseName;
        _database = new Lazy<IMongoDatabase>(() => Persistence.DocumentDatabase.Connect(connectionString, name));
    }

    public string DatabaseName { get; }

    /// <summary>
    /// The collection is resolved through the lazy database, so the first use, not construction,
    /// opens the connection.
    /// </summary>
    private IMongoCollection<QuoteContainerDocument> Containers => _database.Value.GetCollection<QuoteContainerDocument>("quote_containers");

    public async Task<IReadOnlyList<QuoteContainer>> ListAsync(CancellationToken ct = default)
    {
        // No order is requested, so lines come back in whatever order the server returns; callers
        // sort by Seq if they need to.
        var docs = await Containers.Find(Builders<QuoteContainerDocument>.Filter.Empty).ToListAsync(ct)
            .ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    // A save is a replace keyed on the line's id, inserting the line if it is not there yet.
    public Task SaveAsync(QuoteContainer container, CancellationToken ct = default)
    {
        var d = QuoteContainerDocument.From(container);
        // Writing the same line twice leaves one document, because the replace is keyed on the id.
        return Containers.ReplaceOneAsync(c => c.Id == d.Id, d, new ReplaceOptions { IsUpsert = true }, ct);
    }

    // Drops a quote's lines along with the quote, so no orphaned document outlives what it was part
    // of.
    public Task DeleteForQuoteAsync(string reference, CancellationToken ct = default)
        => Containers.DeleteManyAsync(c => c.QuoteRef == reference, ct);

    /// <summary>
    /// QuoteRef is the key DeleteForQuoteAsync filters on, so this index serves deleting a quote's
    /// lines.
    /// </summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default)
        => Containers.Indexes.CreateOneAsync(
            new CreateIndexModel<QuoteContainerDocument>(
                Builders<QuoteContainerDocument>.IndexKeys.Ascending(c => c.QuoteRef)),
            cancellationToken: ct);
}
