using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// <see cref="ITripStore"/> backed by MongoDB: one document per trip leg in a single
/// flat <c>trips</c> collection, plus a <c>trip_numbers</c> counter for the references.
/// The reference (<c>TR-000123</c>) is the string <c>_id</c>; an order's legs are fetched
/// by <c>orderRef</c> and ordered by <c>seq</c> on read. Indexed on <c>orderRef</c>,
/// <c>driverId</c> and <c>status</c>.
/// </summary>
public sealed class MongoTripStore : ITripStore
{
    private const string Collection = "trips";
    private const string NumberCollection = "trip_numbers";
    /// <summary>
    /// The _id of the single counter document; every reference comes from its "n" field, so
    /// changing this value restarts numbering at 1.
    /// </summary>
    private const string CounterId = "trip";

    /// <summary>MongoDB database name (falls back to the resolved default for <c>drayage</c>).</summary>
    public string DatabaseName { get; }

    /// <summary>
    /// Nothing connects until a collection is first used; the constructor only validates and
    /// resolves the name.
    /// </summary>
    private readonly Lazy<IMongoDatabase> _database;

    public MongoTripStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // Null and empty both fall back to the resolved default, but a whitespace-only name is
        // kept as given.
        DatabaseName = string.IsNullOrEmpty(database)
            ? DocumentDatabaseName.Resolve("drayage")
            : database;
        // Copied into a local so the lambda captures the resolved string instead of the instance.
        var dbName = DatabaseName;
        _database = new Lazy<IMongoDatabase>(() => DocumentDatabase.Connect(connectionString, dbName));
    }

    /// <summary>
    /// Re-evaluated on every access, fetching the handle from the shared lazy database each time.
    /// </summary>
    private IMongoCollection<TripDocument> TripsCollection =>
        _database.Value.GetCollection<TripDocument>(Collection);

    private IMongoCollection<BsonDocument> Numbers =>
        _database.Value.GetCollection<BsonDocument>(NumberCollection);

    public async Task<IReadOnlyList<Trip>> ListAsync(CancellationToken ct = default)
    {
        // No sort is applied, so callers get whatever order the server returns.
        var docs = await TripsCollection.Find(FilterDefinition<TripDocument>.Empty)
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public async Task<IReadOnlyList<Trip>> ForOrderAsync(string orderRef, CancellationToken ct = default)
    {
        // An unknown order reference yields an empty list; ascending seq puts leg 1 before leg 2.
        var docs = await TripsCollection.Find(t => t.OrderRef == orderRef)
            .Sort(Builders<TripDocument>.Sort.Ascending(t => t.Seq))
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public async Task SaveAsync(Trip trip, bool create, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(trip);
        var document = TripDocument.From(trip);

        // Insert fails with a duplicate key error when the reference already exists, so a create
        // never overwrites; the update path upserts by _id, so saving a deleted trip with create
        // false recreates it.
        if (create)
            await TripsCollection.InsertOneAsync(document, cancellationToken: ct).ConfigureAwait(false);
        else
            await TripsCollection.ReplaceOneAsync(t => t.Id == document.Id, document,
                new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting a reference that does not exist completes without error and removes nothing.
    /// </summary>
    public Task DeleteAsync(string reference, CancellationToken ct = default) =>
        TripsCollection.DeleteOneAsync(t => t.Id == reference, ct);

    /// <summary>
    /// The first call ever creates the counter with n = 1 through the upsert, so the first
    /// reference is TR-000001.
    /// </summary>
    public async Task<string> NextReferenceAsync(CancellationToken ct = default)
    {
        // Atomic increment via findOneAndUpdate($inc, upsert, after), so concurrent
        // creates never mint the same reference.
        var result = await Numbers.FindOneAndUpdateAsync(
            Builders<BsonDocument>.Filter.Eq("_id", CounterId),
            Builders<BsonDocument>.Update.Inc("n", 1),
            new FindOneAndUpdateOptions<BsonDocument>
            {
                IsUpsert = true,
                ReturnDocument = ReturnDocument.After,
            }, ct).ConfigureAwait(false);
        // ToInt64 reads the counter whether it is stored as a 32- or 64-bit integer; values past
        // six digits just widen, e.g. 1234567 gives TR-1234567.
        return Format(result["n"].ToInt64());
    }

    /// <summary>Formats a counter value as a trip reference (<c>TR-000123</c>).</summary>
    internal static string Format(long n) => $"TR-{n:000000}";

    /// <summary>Indexes the lookups. Idempotent — safe on every startup.</summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default)
        => TripsCollection.Indexes.CreateManyAsync(
        [
            new CreateIndexModel<TripDocument>(Builders<TripDocument>.IndexKeys.Ascending(t => t.OrderRef)),
            new CreateIndexModel<TripDocument>(Builders<TripDocument>.IndexKeys.Ascending(t => t.DriverId)),
            new CreateIndexModel<TripDocument>(Builders<TripDocument>.IndexKeys.Ascending(t => t.Status)),
        ], ct);
}

/// <summary>
/// One trip leg, flattened. Each end is stored as its kind plus its id, so a read
/// needs no joins.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class TripDocument
{
    /// <summary>
    /// Also the key that the update and delete filters match on.
    /// </summary>
    [BsonId] public string Id { get; set; }     = "";     // the reference, e.g. TR-000123

    [BsonElement("orderRef")] public string OrderRef { get; set; } = "";
    [BsonElement("seq")]      public int Seq         { get; set; }
    /// <summary>
    /// Enums are stored by name; these initializers are what a document lacking the element reads
    /// back as.
    /// </summary>
    [BsonElement("type")]     public string Type      { get; set; } = nameof(TripType.PullFromTerminal);

    [BsonElement("fromKind")] public string FromKind  { get; set; } = nameof(TripEndKind.Terminal);
    [BsonElement("fromId")]   public string FromId    { get; set; } = "";
    [BsonElement("toKind")]   public string ToKind    { get; set; } = nameof(TripEndKind.Port);
    [BsonElement("toId")]     public string ToId      { get; set; } = "";

    /// <summary>
    /// Date is stored as yyyy-MM-dd and the times as HH:mm, all in invariant culture.
    /// </summary>
    [BsonElement("date")]     public string? Date     { get; set; }
    [BsonElement("start")]    public string? Start    { get; set; }
    [BsonElement("end")]      public string? End      { get; set; }
    /// <summary>
    /// An unassigned leg has no driverId element at all, because From turns blank ids into null.
    /// </summary>
    [BsonElement("driverId")] [BsonIgnoreIfNull] public string? DriverId { get; set; }

    [BsonElement("status")]   public string Status    { get; set; } = nameof(TripStatus.Pending);

    // ---- ⇄ domain ------------------------------------------------------------

    public Trip ToDomain() => new(
        Id, OrderRef, Seq,
        Enum.TryParse<TripType>(Type, out var type) ? type : TripType.PullFromTerminal,
        new TripEnd(Kind(FromKind), FromId),
        new TripEnd(Kind(ToKind),   ToId),
        ContainerDocument.Day(Date),
        Start is { } s && TimeOnly.TryParseExact(s, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var startAt) ? startAt : null,
        End   is { } e && TimeOnly.TryParseExact(e, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var endAt)   ? endAt   : null,
        DriverId,
        Enum.TryParse<TripStatus>(Status, out var status) ? status : TripStatus.Pending);

    /// <summary>
    /// TryParse also accepts numeric strings such as "99" that name no member, hence the IsDefined
    /// check; "Port" gives Port, while "99" or an unknown name gives Terminal.
    /// </summary>
    internal static TripEndKind Kind(string s) =>
        Enum.TryParse<TripEndKind>(s, out var kind) && Enum.IsDefined(kind) ? kind : TripEndKind.Terminal;

    /// <summary>
    /// Times lose their seconds: a Start of 09:05:30 is stored as "09:05" and reads back as 09:05.
    /// </summary>
    public static TripDocument From(Trip t) => new()
    {
        Id         = t.Ref,
        OrderRef   = t.OrderRef,
        Seq        = t.Seq,
        Type       = t.Type.ToString(),
        FromKind   = t.From.Kind.ToString(), FromId = t.From.Id,
        ToKind     = t.To.Kind.ToString(),   ToId   = t.To.Id,
        Date       = t.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        Start      = t.Start?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        End        = t.End?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        DriverId   = string.IsNullOrWhiteSpace(t.DriverId) ? null : t.DriverId,
        Status     = t.Status.ToString(),
    };
}
