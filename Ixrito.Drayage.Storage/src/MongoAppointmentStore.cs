using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>The MongoDB document for an appointment slot. Its fields carry explicit element names so
/// the Drayage module and this sparse read agree on the same BSON shape.</summary>
[BsonIgnoreExtraElements]
public sealed class AppointmentDocument
{
    /// <summary>
    /// The appointment number is the document key, so a second insert with the same number fails on
    /// the key.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = "";

    /// <summary>
    /// The element names are fixed by hand, so renaming a property leaves the stored shape
    /// unchanged; renaming one of these strings does change it.
    /// </summary>
    [BsonElement("terminalId")]
    public string TerminalId { get; set; } = "";

    // Date and window travel as their canonical text — DateOnly/TimeOnly are not Mongo-native.
    [BsonElement("date")]
    public string Date { get; set; } = "";

    /// <summary>
    /// The window is stored as HH:mm text, for example 14:30; seconds are dropped when it is
    /// written.
    /// </summary>
    [BsonElement("window")]
    public string Window { get; set; } = "";

    [BsonElement("containerNum")]
    public string ContainerNum { get; set; } = "";

    /// <summary>
    /// The enums are stored by name, so renaming a member makes older documents read back as the
    /// default.
    /// </summary>
    [BsonElement("kind")]
    public string Kind { get; set; } = nameof(AppointmentKind.ImportPickup);

    [BsonElement("status")]
    public string Status { get; set; } = nameof(AppointmentStatus.Requested);

    /// <summary>
    /// When ChangedAt is null the element is left out of the document instead of being stored as a
    /// BSON null.
    /// </summary>
    [BsonElement("changedAt")]
    [BsonIgnoreIfNull]
    public DateTimeOffset? ChangedAt { get; set; }

    /// <summary>Maps the document back to the domain shape, restoring the date, window and
    /// enums from their canonical text.</summary>
    public Appointment ToDomain() => new(
        Id,
        TerminalId,
        DateOnly.TryParseExact(Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : default,
        TimeOnly.TryParseExact(Window, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var t) ? t : default,
        ContainerNum,
        Enum.TryParse<AppointmentKind>(Kind, out var k) ? k : AppointmentKind.ImportPickup,
        Enum.TryParse<AppointmentStatus>(Status, out var s) ? s : AppointmentStatus.Requested,
        ChangedAt);

    /// <summary>Maps a domain appointment onto its document shape, the date, window and enums
    /// written as their canonical text and keyed by the appointment number.</summary>
    public static AppointmentDocument From(Appointment a) => new()
    {
        Id = a.Ref,
        TerminalId = a.TerminalId,
        Date = a.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        Window = a.Window.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        ContainerNum = a.ContainerNum,
        Kind = a.Kind.ToString(),
        Status = a.Status.ToString(),
        ChangedAt = a.ChangedAt,
    };
}

/// <summary>MongoDB-backed <see cref="IAppointmentStore"/> over the <c>appointments</c> and
/// <c>appointment_numbers</c> collections. The database handle is opened lazily from the
/// connection string on first use.</summary>
public sealed class MongoAppointmentStore : IAppointmentStore
{
    /// <summary>
    /// The connection is opened on first use, so constructing the store never touches the server.
    /// </summary>
    private readonly Lazy<IMongoDatabase> _database;

    /// <summary>Creates a store over the drayage module database. The database name falls back to the
    /// module's resolved name when not supplied explicitly.</summary>
    public MongoAppointmentStore(string connectionString, string? database = null)
    {
        // The connection string is checked here, at construction, rather than at first use, when
        // the lazy connection would open.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        DatabaseName = database is { Length: > 0 }
            ? database
            : DocumentDatabaseName.Resolve(DrayageStorageRegistration.Module);
        // The lambda captures this copy of the name rather than the object itself.
        var db = DatabaseName;
        _database = new Lazy<IMongoDatabase>(() => DocumentDatabase.Connect(connectionString, db));
    }

    /// <summary>The database in use.</summary>
    public string DatabaseName { get; }

    private IMongoCollection<AppointmentDocument> Collection =>
        _database.Value.GetCollection<AppointmentDocument>("appointments");

    private IMongoCollection<BsonDocument> Numbers =>
        _database.Value.GetCollection<BsonDocument>("appointment_numbers");

    /// <inheritdoc />
    public async Task<IReadOnlyList<Appointment>> ListAsync(CancellationToken ct = default)
    {
        // The empty filter reads every appointment into memory, with no paging.
        var documents = await Collection.Find(Builders<AppointmentDocument>.Filter.Empty).ToListAsync(ct).ConfigureAwait(false);
        var appointments = new List<Appointment>();
        appointments.AddRange(documents.Select(d => d.ToDomain()));
        return appointments;
    }

    /// <inheritdoc />
    /// <remarks>Insert when <paramref name="create"/> is on; otherwise replace the record keyed on the
    /// appointment number.</remarks>
    public async Task SaveAsync(Appointment appointment, bool create, CancellationToken ct = default)
    {
        // From dereferences the appointment, so a null is rejected before any mapping is
        // attempted.
        ArgumentNullException.ThrowIfNull(appointment);
        var document = AppointmentDocument.From(appointment);
        if (create)
        {
            await Collection.InsertOneAsync(document, cancellationToken: ct).ConfigureAwait(false);
        }
        else
        {
            // The replace upserts, so saving with create off still writes a document when none
            // exists yet.
            await Collection.ReplaceOneAsync(a => a.Id == document.Id, document,
                new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    /// <remarks>A no-op when the appointment number matches no record.</remarks>
    public Task DeleteAsync(string appointmentRef, CancellationToken ct = default)
        => Collection.DeleteOneAsync(a => a.Id == appointmentRef, ct);

    /// <inheritdoc />
    /// <remarks>Atomically increments the single counter in <c>appointment_numbers</c> (upserting it on
    /// first use) and formats the next sequence as <c>APPT-000001</c>, so no two callers collide.</remarks>
    public async Task<string> NextReferenceAsync(CancellationToken ct = default)
    {
        // The single counter document is keyed by the fixed id "appointment".
        var filter = Builders<BsonDocument>.Filter.Eq("_id", "appointment");
        var update = Builders<BsonDocument>.Update.Inc("n", 1);
        var options = new FindOneAndUpdateOptions<BsonDocument>
        {
            IsUpsert = true,
            ReturnDocument = ReturnDocument.After,
        };
        // Incrementing and reading back happen in one server operation, so concurrent callers each
        // receive a distinct value. On first use the upsert creates the document with n set to 1.
        var counter = await Numbers.FindOneAndUpdateAsync(filter, update, options, ct).ConfigureAwait(false);
        // For example, n of 42 becomes APPT-000042. Values above 999999 print with more than six
        // digits rather than being cut off.
        return Format(counter["n"].ToInt64());
    }

    /// <summary>Renders a sequence as an appointment number — zero-padded to six digits.</summary>
    internal static string Format(long n) => $"APPT-{n:000000}";

    /// <summary>Adds the index by terminal, day and window and the container index, both
    /// idempotent.</summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default) =>
        Collection.Indexes.CreateManyAsync(
        [
            new CreateIndexModel<AppointmentDocument>(
                Builders<AppointmentDocument>.IndexKeys.Ascending(a => a.TerminalId)
                    .Ascending(a => a.Date).Ascending(a => a.Window)),
            new CreateIndexModel<AppointmentDocument>(
                Builders<AppointmentDocument>.IndexKeys.Ascending(a => a.ContainerNum)),
        ], ct);
}
