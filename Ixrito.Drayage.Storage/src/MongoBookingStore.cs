/*
 * Persists bookings in the "bookings" collection and issues booking references from a counter
 * document in "booking_numbers". BookingDocument flattens a booking: the reference becomes _id,
 * enums become names, Eta becomes an invariant yyyy-MM-dd string, ChangedAt becomes a UTC DateTime
 * and parties become subdocuments. Creating a booking is a plain insert that depends on the unique
 * _id and on the per-quote index from EnsureIndexesAsync; a write error is turned into one of two
 * domain exceptions. Updates replace the whole document by reference. The connection opens lazily,
 * as in the container store.
 */
using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using InvoiceWhen_ = Ixrito.Drayage.Application.InvoiceWhen;

namespace Ixrito.Drayage.Storage;

[BsonIgnoreExtraElements]
public sealed class BookingDocument
{
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("custRef")] public string CustomerRef { get; set; } = "";
    [BsonElement("customerOrganizationId")] public string CustomerOrganizationId { get; set; } = "";
    [BsonElement("laneCode")] public string LaneCode { get; set; } = "";
    [BsonElement("invoiceWhen")] public string InvoiceWhen { get; set; } = nameof(InvoiceWhen_.OnEachOrderCompleted);
    /// <summary>
    /// Omitting the element when there is no quote matters for a sparse index: a stored null would
    /// be indexed, while a missing field is skipped.
    /// </summary>
    [BsonElement("fromQuoteRef")] [BsonIgnoreIfNull] public string? FromQuoteRef { get; set; }
    [BsonElement("sslOrganizationId")] public string SteamshipLineOrganizationId { get; set; } = "";
    [BsonElement("vessel")] public string Vessel { get; set; } = "";
    [BsonElement("mbl")] public string Mbl { get; set; } = "";
    [BsonElement("eta")] public string? Eta { get; set; }
    [BsonElement("status")] public string Status { get; set; } = nameof(BookingStatus.Booked);
    /// <summary>
    /// From stores UtcDateTime, so on read the kind is forced back to Utc before it becomes a
    /// DateTimeOffset with zero offset.
    /// </summary>
    [BsonElement("changedAt")] public DateTime? ChangedAt { get; set; }
    [BsonElement("parties")] public List<PartyDocument> Parties { get; set; } = new();

    public Booking ToDomain() => new(
        Ref: Id,
        CustomerRef: CustomerRef,
        CustomerOrganizationId: CustomerOrganizationId,
        LaneCode: LaneCode,
        InvoiceWhen: Enum.TryParse<InvoiceWhen_>(InvoiceWhen, out var when) ? when : InvoiceWhen_.OnEachOrderCompleted,
        FromQuoteRef: FromQuoteRef,
        SteamshipLineOrganizationId: SteamshipLineOrganizationId,
        Vessel: Vessel,
        Mbl: Mbl,
        Eta: ContainerDocument.Day(Eta),
        Status: Enum.TryParse<BookingStatus>(Status, out var status) ? status : BookingStatus.Booked,
        ChangedAt: ChangedAt is { } c ? new DateTimeOffset(DateTime.SpecifyKind(c, DateTimeKind.Utc)) : null,
        Parties: Parties.Select(p => new RecordParty(p.Role, p.OrganizationId, p.ContactId)).ToList());

    public static BookingDocument From(Booking b) => new()
    {
        Id = b.Ref,
        CustomerRef = b.CustomerRef,
        CustomerOrganizationId = b.CustomerOrganizationId,
        LaneCode = b.LaneCode,
        InvoiceWhen = b.InvoiceWhen.ToString(),
        FromQuoteRef = b.FromQuoteRef,
        SteamshipLineOrganizationId = b.SteamshipLineOrganizationId,
        Vessel = b.Vessel,
        Mbl = b.Mbl,
        Eta = b.Eta?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Status = b.Status.ToString(),
        ChangedAt = b.ChangedAt?.UtcDateTime,
        Parties = b.PartyList.Select(p => new PartyDocument { Role = p.Role, OrganizationId = p.OrganizationId, ContactId = p.ContactId }).ToList(),
    };
}

public sealed class MongoBookingStore : IBookingStore
{
    /// <summary>
    /// The index is created under this name, so other code can refer to the per-quote index by it.
    /// </summary>
    internal const string QuoteIndex = "from_quote_unique";
    private readonly Lazy<IMongoDatabase> _database;

    public MongoBookingStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        DatabaseName = (database is { Length: > 0 } d) ? d : DocumentDatabaseName.Resolve("drayage");
        var name = DatabaseName;
        _database = new Lazy<IMongoDatabase>(() => DocumentDatabase.Connect(connectionString, name));
    }

    public string DatabaseName { get; }
    private IMongoCollection<BookingDocument> Bookings => _database.Value.GetCollection<BookingDocument>("bookings");
    private IMongoCollection<MongoDB.Bson.BsonDocument> Numbers => _database.Value.GetCollection<MongoDB.Bson.BsonDocument>("booking_numbers");

    public async Task<Booking?> GetAsync(string reference, CancellationToken ct = default)
    {
        // A blank reference returns null without a query; DeleteAsync throws for the same input
        // instead.
        if (string.IsNullOrWhiteSpace(reference)) return null;
        var document = await Bookings.Find(b => b.Id == reference).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return document?.ToDomain();
    }

    public async Task<IReadOnlyList<Booking>> ListAsync(CancellationToken ct = default)
    {
        // Sorting is by string. References from Format are zero-padded to six digits, so their
        // string order matches numeric order and the newest come first.
        var documents = await Bookings.Find(MongoDB.Driver.Builders<BookingDocument>.Filter.Empty)
            .Sort(MongoDB.Driver.Builders<BookingDocument>.Sort.Descending(b => b.Id))
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. documents.Select(d => d.ToDomain())];
    }

    public async Task<Booking?> ByQuoteAsync(string quoteRef, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(quoteRef)) return null;
        // Per-quote uniqueness keeps at most one match here, so FirstOrDefault loses nothing.
        var document = await Bookings.Find(b => b.FromQuoteRef == quoteRef).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return document?.ToDomain();
    }

    public async Task SaveAsync(Booking booking, bool create, CancellationToken ct = default)
    {
        var document = BookingDocument.From(booking);
        // When create is set, the insert fails on an existing reference instead of overwriting it.
        if (create)
        {
            try { await Bookings.InsertOneAsync(document, cancellationToken: ct).ConfigureAwait(false); return; }
            catch (MongoWriteException)
            {
                // A concurrent/repeated convert of the same quote: the stored booking for this quote is the
                // answer, which the caller reads back.
                if (await ByQuoteAsync(booking.FromQuoteRef!, ct).ConfigureAwait(false) is not null)
                    throw new QuoteAlreadyBookedException();
                // A booking with no quote reference finds nothing in the lookup above, so every
                // write error for it ends here.
                throw new BookingRefTakenException();
            }
        }
        // No upsert is requested, so this call writes nothing when no booking has this reference.
        await Bookings.ReplaceOneAsync(b => b.Id == document.Id, document, cancellationToken: ct).ConfigureAwait(false);
    }

    public Task DeleteAsync(string reference, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        return Bookings.DeleteOneAsync(b => b.Id == reference, ct);
    }

    /// <summary>
    /// The increment is a single atomic server operation, so concurrent callers each get a distinct
    /// number. The upsert creates the counter at 1 on first use, which yields "B-000001".
    /// </summary>
    public async Task<string> NextReferenceAsync(CancellationToken ct = default)
    {
        var counters = Numbers;
        var filter = MongoDB.Driver.Builders<MongoDB.Bson.BsonDocument>.Filter.Eq("_id", "booking");
        var update = MongoDB.Driver.Builders<MongoDB.Bson.BsonDocument>.Update.Inc("n", 1);
        var after = await counters.FindOneAndUpdateAsync(
            filter,
            update,
            new FindOneAndUpdateOptions<MongoDB.Bson.BsonDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After },
            ct).ConfigureAwait(false);
        // ReturnDocument.After returns the value after the increment, so the number issued is the
        // new count rather than the old one.
        return Format(after["n"].ToInt64());
    }

    /// <summary>
    /// For example, 42 gives "B-000042". Values above 999999 print all their digits without
    /// truncation.
    /// </summary>
    internal static string Format(long n) => $"B-{n:000000}";

    /// <summary>True when the duplicate-key error is on the per-quote uniqueness, not the reference id. Decided by the
    /// key pattern the driver reports; without a telling pattern, by whether the reference was taken.</summary>
    internal static bool QuoteTaken(MongoDB.Bson.BsonDocument? details, bool refTaken)
    {
        // If the reported key pattern is {fromQuoteRef: 1}, the result is true; if it is {_id: 1},
        // false. With no usable pattern the result is !refTaken, so a taken reference gives false
        // and a free one points to the quote.
        if (details is not null && details.TryGetValue("keyPattern", out var pattern) && pattern is MongoDB.Bson.BsonDocument p)
        {
            if (p.Contains("fromQuoteRef")) return true;
            if (p.Contains("_id")) return false;
        }
        return !refTaken;
    }

    /// <summary>
    /// Besides the per-quote index, plain ascending indexes back lookups by customer organization,
    /// status, customer reference and party contact. The contact index reaches into the parties
    /// array and so becomes multikey.
    /// </summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default) => Bookings.Indexes.CreateManyAsync(new[]
    {
        // The quote-took-booking guarantee: sparse, so the many manual bookings (no quote) coexist freely.
        new CreateIndexModel<BookingDocument>(MongoDB.Driver.Builders<BookingDocument>.IndexKeys.Ascending(b => b.FromQuoteRef),
            new CreateIndexOptions { Unique = DrayageBoot.BookingQuoteIndex.Unique, Sparse = DrayageBoot.BookingQuoteIndex.Sparse, Name = QuoteIndex }),
        new CreateIndexModel<BookingDocument>(MongoDB.Driver.Builders<BookingDocument>.IndexKeys.Ascending(b => b.CustomerOrganizationId)),
        new CreateIndexModel<BookingDocument>(MongoDB.Driver.Builders<BookingDocument>.IndexKeys.Ascending(b => b.Status)),
        new CreateIndexModel<BookingDocument>(MongoDB.Driver.Builders<BookingDocument>.IndexKeys.Ascending(b => b.CustomerRef)),
        new CreateIndexModel<BookingDocument>(MongoDB.Driver.Builders<BookingDocument>.IndexKeys.Ascending("parties.contactId")),
    }, ct);
}
