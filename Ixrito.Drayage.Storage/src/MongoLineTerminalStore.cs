using Ixrito.Drayage.Application;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Ixrito.Persistence;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Unknown stored fields are skipped when reading.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class LineTerminalDocument
{
    // The composite key, kept whole so a document reads its own identity instead of being
    // reassembled from the two fields it happens to embed.
    [BsonId] public string Id { get; set; } = "";
    /// <summary>
    /// These two fields repeat parts of the key so the per-line and per-terminal deletes and
    /// indexes can filter on them.
    /// </summary>
    [BsonElement("lineOrganizationId")] public string LineOrganizationId { get; set; } = "";
    [BsonElement("terminalId")]         public string TerminalId { get; set; } = "";
    [BsonElement("services")]           public string Services { get; set; } = "";
    [BsonElement("empties")]            public string Empties { get; set; } = "";
    [BsonElement("freeTime")]           public string FreeTime { get; set; } = "";
    [BsonElement("pool")]               public string Pool { get; set; } = "";
    [BsonElement("appt")]               public string Appointment { get; set; } = "";
    [BsonElement("dual")] public bool? Dual { get; set; }

    /// <summary>
    /// The document's own Id is not passed to the domain object, which is built from the two halves
    /// alone.
    /// </summary>
    public LineTerminal ToDomain() => new(
        LineOrganizationId, TerminalId, Services, Empties, FreeTime, Pool, Appointment, Dual);

    public static LineTerminalDocument From(LineTerminal link) => new()
    {
        Id = link.Id,
        LineOrganizationId = link.LineOrganizationId,
        TerminalId = link.TerminalId,
        Services = link.Services,
        Empties = link.Empties,
        FreeTime = link.FreeTime,
        Pool = link.ChassisPool,
        Appointment = link.AppointmentSystem,
        Dual = link.DualTransactions,
    };
}

/// <summary>
/// MongoDB-backed line-terminal knowledge. One document per pair, keyed by the composite
/// id, so saving a pair twice replaces it rather than duplicating it.
/// </summary>
public sealed class MongoLineTerminalStore : ILineTerminalStore
{
    private readonly Lazy<IMongoCollection<LineTerminalDocument>> _collection;

    /// <summary>
    /// The collection opens on first use, so construction makes no connection.
    /// </summary>
    public MongoLineTerminalStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        DatabaseName = string.IsNullOrEmpty(database) ? DocumentDatabaseName.Resolve("drayage") : database;
        var name = DatabaseName;
        _collection = new Lazy<IMongoCollection<LineTerminalDocument>>(
            () => DocumentDatabase.Connect(connectionString, name).GetCollection<LineTerminalDocument>("line_terminals"));
    }

    public string DatabaseName { get; }

    private IMongoCollection<LineTerminalDocument> Links => _collection.Value;

    public async Task<IReadOnlyList<LineTerminal>> ListAsync(CancellationToken ct = default)
    {
        var links = new List<LineTerminal>();
        var documents = await Links.Find(FilterDefinition<LineTerminalDocument>.Empty)
            .ToListAsync(ct).ConfigureAwait(false);
        links.AddRange(documents.Select(d => d.ToDomain()));
        return links;
    }

    /// <summary>
    /// Always an upsert, so saving a pair whose id is new creates it and saving it again replaces
    /// it.
    /// </summary>
    public Task SaveAsync(LineTerminal link, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(link);
        var document = LineTerminalDocument.From(link);
        // The filter is on the stored composite id, so the same pair saved with changed fields
        // overwrites the one document.
        return Links.ReplaceOneAsync(l => l.Id == document.Id, document, new ReplaceOptions { IsUpsert = true }, ct);
    }

    /// <summary>A line deleted from the map takes its knowledge with it.</summary>
    public Task DeleteForLineAsync(string lineOrganizationId, CancellationToken ct = default)
        => Links.DeleteManyAsync(l => l.LineOrganizationId == lineOrganizationId, ct);

    /// <summary>A location deleted from the map leaves no half of an answer behind.</summary>
    public Task DeleteForTerminalAsync(string terminalId, CancellationToken ct = default)
        => Links.DeleteManyAsync(l => l.TerminalId == terminalId, ct);

    /// <summary>A pair deleted from the operator's editor; an id that matches nothing is a no-op.</summary>
    public Task DeleteAsync(string id, CancellationToken ct = default)
        => Links.DeleteOneAsync(l => l.Id == id, ct);

    /// <summary>
    /// Both halves of the pair are indexed on their own, so lookups by line and by terminal
    /// need no scan.
    /// </summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default)
        => Links.Indexes.CreateManyAsync(new[]
        {
            new CreateIndexModel<LineTerminalDocument>(
                Builders<LineTerminalDocument>.IndexKeys.Ascending(l => l.LineOrganizationId)),
            new CreateIndexModel<LineTerminalDocument>(
                Builders<LineTerminalDocument>.IndexKeys.Ascending(l => l.TerminalId)),
        }, ct);
}
