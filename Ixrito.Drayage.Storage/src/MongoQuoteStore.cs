/*
 * Stores each quote as one MongoDB document in the "quotes" collection, translating between the
 * domain Quote and QuoteDocument with its embedded PartyDocument list. MongoQuoteStore connects
 * only on first collection access and shares that one lazily opened database between the quote
 * collection and a counter collection. A new quote normally takes its reference from
 * NextReferenceAsync and is then saved with create set, so a reused reference fails with
 * QuoteRefTakenException. Later saves replace the document by id. EnsureIndexesAsync adds the
 * secondary indexes the queries lean on.
 */
using System.Linq.Expressions;
using Ixrito.Drayage.Application;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// One party of a quote, embedded in the quote's parties array; the role and both ids are kept as
/// plain strings.
/// </summary>
public sealed class PartyDocument
{
    [BsonElement("role")] public string Role { get; set; } = "";
    [BsonElement("organizationId")] public string OrganizationId { get; set; } = "";
    [BsonElement("contactId")] public string ContactId { get; set; } = "";
}

/// <summary>
/// A quote or booking -- quote to booking is a STATUS change, kept on the same record as
/// `Q-000123` -- so one document carries the whole lifecycle. Field names are pinned.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class QuoteDocument
{
    [BsonId] public string Id { get; set; } = ""; // Q-000123
    [BsonElement("custRef")] public string CustomerRef { get; set; } = "";
    // The kind rides the record, so a quote that never becomes a booking keeps its kind.
    [BsonElement("kind")] public string Kind { get; set; } = nameof(QuoteKind.Quote);
    [BsonElement("customerOrganizationId")] public string CustomerOrganizationId { get; set; } = "";
    [BsonElement("validUntil")] public string? ValidUntil { get; set; } // ISO date; null means no expiry
    [BsonElement("laneCode")] public string? LaneCode { get; set; }
    [BsonElement("equipment")] public string Equipment { get; set; } = "";
    [BsonElement("ctrs")] public int ContainersExpected { get; set; }
    [BsonElement("status")] public string Status { get; set; } = nameof(QuoteStatus.Draft);
    [BsonElement("bookingRef")] public string? BookingRef { get; set; } // the reservation number once distributed
    [BsonElement("parties")] public List<PartyDocument> Parties { get; set; } = [];
    [BsonElement("changedAt")] public DateTime? ChangedAt { get; set; } // stored as UTC

    /// <summary>
    /// Unknown kind or status strings fall back to Quote and Draft instead of throwing. The stored
    /// time is marked UTC before wrapping, so the resulting offset is always zero whatever Kind the
    /// read DateTime carries.
    /// </summary>
    public Quote ToDomain() =>
        new(Id, CustomerRef,
            Enum.TryParse<QuoteKind>(Kind, out var k) ? k : QuoteKind.Quote,
            CustomerOrganizationId,
            ContainerDocument.Day(ValidUntil),
            LaneCode, Equipment, ContainersExpected,
            Enum.TryParse<QuoteStatus>(Status, out var s) ? s : QuoteStatus.Draft,
            BookingRef,
            ChangedAt is { } at ? new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)) : null,
            Parties.Select(p => new RecordParty(p.Role, p.OrganizationId, p.ContactId)).ToList());

    public static QuoteDocument From(Quote q) => new()
    {
        Id = q.Ref,
        CustomerRef = q.CustomerRef,
        Kind = q.Kind.ToString(),
        CustomerOrganizationId = q.CustomerOrganizationId,
        ValidUntil = q.ValidUntil?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        LaneCode = q.LaneCode,
        Equipment = q.Equipment,
        ContainersExpected = q.ContainersExpected,
        Status = q.Status.ToString(),
        BookingRef = q.BookingRef,
        ChangedAt = q.ChangedAt?.UtcDateTime,
        Parties = q.PartyList.Select(p => new PartyDocument { Role = p.Role, OrganizationId = p.OrganizationId, ContactId = p.ContactId }).ToList()
    };
}

public sealed class MongoQuoteStore : IQuoteStore
{
    private readonly Lazy<IMongoDatabase> _database;

    public MongoQuoteStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // An empty database name counts as unset, so "drayage" is handed to Resolve as the
        // default.
        DatabaseName = database is { Length: > 0 } d ? d : Persistence.DocumentDatabaseName.Resolve("drayage");
        var name = DatabaseName;
        // The captured local, not the property, feeds the factory; the connection is opened on
        // first use of Quotes or Numbers.
        _database = new Lazy<IMongoDatabase>(() => Persistence.DocumentDatabase.Connect(connectionString, name));
    }

    public string DatabaseName { get; }

    private IMongoCollection<QuoteDocument> Quotes => _database.Value.GetCollection<QuoteDocument>("quotes");

    private IMongoCollection<BsonDocument> Numbers => _database.Value.GetCollection<BsonDocument>("quote_numbers");

    public async Task<Quote?> GetAsync(string reference, CancellationToken ct = default)
    {
        // A blank reference answers null without querying.
        if (string.IsNullOrWhiteSpace(reference)) return null;
        var doc = await Quotes.Find(q => q.Id == reference).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return doc?.ToDomain();
    }

    public async Task<IReadOnlyList<Quote>> ListAsync(CancellationToken ct = default)
    {
        // References are zero-padded by Format, so descending string order lists higher numbers
        // first, e.g. Q-000124 before Q-000099.
        var docs = await Quotes.Find(Builders<QuoteDocument>.Filter.Empty)
            .Sort(Builders<QuoteDocument>.Sort.Descending(q => q.Id)).ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public async Task SaveAsync(Quote quote, bool create, CancellationToken ct = default)
    {
        var doc = QuoteDocument.From(quote);
        if (create)
        {
            // Insert, not upsert: colliding with an existing Q-000123 must fail rather than silently
            // overwrite the customer's record.
            try
            {
                await Quotes.InsertOneAsync(doc, cancellationToken: ct).ConfigureAwait(false);
            }
            catch (MongoWriteException e) when (e.WriteError.Category == ServerErrorCategory.DuplicateKey)
            {
                throw new QuoteRefTakenException();
            }
            return;
        }
        // An update replaces the whole document by id and inserts it if it has gone missing, so
        // fields absent from the domain Quote are not kept.
        await Quotes.ReplaceOneAsync(q => q.Id == doc.Id, doc, new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
    }

    // Deletes the quote without renumbering anything.
    public Task DeleteAsync(string reference, CancellationToken ct = default)
    {
        // Unlike GetAsync, a blank reference throws here rather than being ignored.
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        return Quotes.DeleteOneAsync(q => q.Id == reference, ct);
    }

    public async Task<string> NextReferenceAsync(CancellationToken ct = default)
    {
        // find-and-modify $inc: the numbering is allocated atomically inside ONE document, so no
        // duplicates even under concurrent saves.
        var filter = Builders<BsonDocument>.Filter.Eq("_id", "quote");
        var update = Builders<BsonDocument>.Update.Inc("n", 1);
        var options = new FindOneAndUpdateOptions<BsonDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After };
        // The upsert makes the first call create the counter at n = 1 and, with
        // ReturnDocument.After, return it, giving Q-000001. Each later call returns the value
        // after its own increment.
        var doc = await Numbers.FindOneAndUpdateAsync(filter, update, options, ct).ConfigureAwait(false);
        return Format(doc["n"].ToInt64());
    }

    /// <summary>
    /// Pads to at least six digits: 123 gives Q-000123, while 1234567 gives Q-1234567.
    /// </summary>
    internal static string Format(long n) => "Q-" + n.ToString("000000");

    /// <summary>
    /// The contactId path reaches into the parties array, so one quote is indexed under every
    /// contact it lists.
    /// </summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default)
        => Quotes.Indexes.CreateManyAsync(
        [
            new CreateIndexModel<QuoteDocument>(Builders<QuoteDocument>.IndexKeys.Ascending(q => q.CustomerOrganizationId)),
            new CreateIndexModel<QuoteDocument>(Builders<QuoteDocument>.IndexKeys.Ascending(q => q.Status)),
            new CreateIndexModel<QuoteDocument>(Builders<QuoteDocument>.IndexKeys.Ascending(q => q.LaneCode)),

            // Quotes are looked up per contact.
            new CreateIndexModel<QuoteDocument>(Builders<QuoteDocument>.IndexKeys.Ascending("parties.contactId"))
        ], ct);
}
