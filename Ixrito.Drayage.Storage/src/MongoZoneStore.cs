/*
 * Stores rate zones and their time-valid postal-code memberships in MongoDB, writing dates as
 * yyyy-MM-dd text. Zones are single documents upserted or inserted by reference, and references
 * come from an atomic counter. A membership is inserted open, then closed by setting its valid_to
 * and removing its open flag, so closed rows stay as history. Deleting a zone removes its
 * memberships first. AddFallbackAsync seeds the fallback zone without overwriting an existing one.
 */
using System.Globalization;
using Ixrito.Drayage.Application;
using global::MongoDB.Bson;
using global::MongoDB.Bson.Serialization.Attributes;
using global::MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

[BsonIgnoreExtraElements]
public sealed class ZoneDocument
{
    [BsonId]
    public string Id { get; set; } = "";

    [BsonElement("name")]
    public string Name { get; set; } = "";

    [BsonElement("kind")]
    public string Kind { get; set; } = "Zone";

    /// <summary>
    /// Stored under "geonames_id" and left out of the document when there is no linked place.
    /// </summary>
    [BsonElement("geonames_id")]
    [BsonIgnoreIfNull]
    public string? LinkedPlaceId { get; set; }

    [BsonElement("created")]
    [BsonIgnoreIfNull]
    public string? Created { get; set; }

    [BsonElement("basis")]
    public string Basis { get; set; } = "";

    /// <summary>
    /// An unrecognised kind text falls back to ZoneKind.Zone instead of throwing.
    /// </summary>
    public Zone ToDomain() => new(Id, Name,
        Enum.TryParse<ZoneKind>(Kind, out var kind) ? kind : ZoneKind.Zone,
        LinkedPlaceId,
        ContainerDocument.Day(Created),
        Basis);

    public static ZoneDocument From(Zone z) => new()
    {
        Id = z.Id,
        Name = z.Name,
        Kind = z.Kind.ToString(),
        LinkedPlaceId = z.LinkedPlaceId,
        Created = z.Created?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Basis = z.Basis
    };
}

[BsonIgnoreExtraElements]
public sealed class ZoneMembershipDocument
{
    /// <summary>
    /// From leaves this unset, so each insert stores a new row. Memberships are found by zone,
    /// postal code and open flag, never by this id.
    /// </summary>
    [BsonId]
    public ObjectId Id { get; set; }

    [BsonElement("zone_id")]
    public string ZoneId { get; set; } = "";

    [BsonElement("postal_code")]
    public string PostalCode { get; set; } = "";

    [BsonElement("valid_from")]
    public string ValidFrom { get; set; } = "";

    [BsonElement("valid_to")]
    [BsonIgnoreIfNull]
    public string? ValidTo { get; set; }

    /// <summary>
    /// CloseMembershipAsync matches on open == true, so a row missing this flag can never be closed
    /// through it.
    /// </summary>
    [BsonElement("open")]
    [BsonIgnoreIfNull]
    public bool? Open { get; set; }

    // A closed membership has NO "open" element (BsonIgnoreIfNull); only open rows carry open: true.

    public ZoneMembership ToDomain() => new(ZoneId, PostalCode,
        DateOnly.ParseExact(ValidFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture),
        ValidTo is null ? null : DateOnly.ParseExact(ValidTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>
    /// Open is null rather than false for closed memberships, so the element is left out entirely.
    /// </summary>
    public static ZoneMembershipDocument From(ZoneMembership m) => new()
    {
        ZoneId = m.ZoneId,
        PostalCode = m.PostalCode,
        ValidFrom = m.ValidFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ValidTo = m.ValidTo?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Open = m.IsOpen ? true : null
    };
}

/// <summary>
/// The zone registry in MongoDB:
/// <c>rate_zone</c> (one document per zone, its reference as _id — like <c>yards</c>),
/// <c>rate_zone_postal</c> (the time-valid postal membership rows) and <c>zone_numbers</c>
/// (the reference-number counter).
///
/// Postal codes are stored verbatim and resolved verbatim.
/// </summary>
public sealed class MongoZoneStore : IZoneStore
{
    private readonly Lazy<IMongoDatabase> _database;
    /// <summary>
    /// Uses the same default database name and lazy connection as the yard stores.
    /// </summary>
    public MongoZoneStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var name = database is { Length: > 0 } ? database : Ixrito.Persistence.DocumentDatabaseName.Resolve("drayage");
        _database = new Lazy<IMongoDatabase>(() => global::Ixrito.Persistence.DocumentDatabase.Connect(connectionString, name));
    }

    private IMongoCollection<ZoneDocument> Zones => _database.Value.GetCollection<ZoneDocument>("rate_zone");
    private IMongoCollection<ZoneMembershipDocument> Postal => _database.Value.GetCollection<ZoneMembershipDocument>("rate_zone_postal");
    private IMongoCollection<BsonDocument> Numbers => _database.Value.GetCollection<BsonDocument>("zone_numbers");

    public async Task<IReadOnlyList<Zone>> ListAsync(CancellationToken ct = default)
    {
        var documents = await Zones.Find(FilterDefinition<ZoneDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        return [.. documents.Select(d => d.ToDomain())];
    }

    /// <summary>
    /// Returns null when no zone has the id.
    /// </summary>
    public async Task<Zone?> GetAsync(string id, CancellationToken ct = default) =>
        (await Zones.Find(o => o.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false))?.ToDomain();

    /// <summary>
    /// A create inserts, so an existing reference fails; an update replaces the document with
    /// the same reference (as an upsert).
    /// </summary>
    public async Task SaveAsync(Zone zone, bool create, CancellationToken ct = default)
    {
        var document = ZoneDocument.From(zone);
        if (create)
            await Zones.InsertOneAsync(document, cancellationToken: ct).ConfigureAwait(false);
        else
            await Zones.ReplaceOneAsync(o => o.Id == document.Id, document,
                new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The two deletes are separate calls, not one transaction. If the zone delete fails, the
    /// memberships are already gone while the zone remains.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await Postal.DeleteManyAsync(m => m.ZoneId == id, ct).ConfigureAwait(false);
        await Zones.DeleteOneAsync(z => z.Id == id, ct).ConfigureAwait(false);
    }

    /// <summary>The next rate zone reference — the same upsert counter as the companion store, its own key.</summary>
    public async Task<string> NextReferenceAsync(CancellationToken ct = default)
    {
        // This uses the same atomic upsert counter as the yard store, under the key "zone", so the
        // first call ever returns n = 1.
        var next = await Numbers.FindOneAndUpdateAsync(
            Builders<BsonDocument>.Filter.Eq("_id", "zone"),
            Builders<BsonDocument>.Update.Inc("n", 1),
            new FindOneAndUpdateOptions<BsonDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After }, ct).ConfigureAwait(false);
        // The number is formatted by ZoneService.Format, so the reference shape is defined there
        // rather than here.
        return ZoneService.Format(next["n"].ToInt64());
    }

    /// <summary>
    /// Writes the fallback zone when the registry lacks it; an existing one is never touched.
    /// Returns how many zones it wrote, so a rerun reports zero.
    /// </summary>
    public async Task<int> AddFallbackAsync(CancellationToken ct = default)
    {
        // The fallback zone is built through From, so its Id, Name, Kind and Basis match the
        // domain Fallback.
        var fallback = ZoneDocument.From(ZoneService.Fallback);
        // SetOnInsert writes fields only when the upsert creates the document. An existing zone
        // with the fallback Id is matched and left unchanged. The linked place and created date
        // are not set, so the seeded zone has neither.
        var result = await Zones.UpdateOneAsync(
            z => z.Id == fallback.Id,
            Builders<ZoneDocument>.Update
                .SetOnInsert(z => z.Name, fallback.Name)
                .SetOnInsert(z => z.Kind, fallback.Kind)
                .SetOnInsert(z => z.Basis, fallback.Basis),
            new UpdateOptions { IsUpsert = true }, ct).ConfigureAwait(false);
        // UpsertedId is set only when a document was created, so the first run returns 1 and every
        // later run returns 0.
        return result.UpsertedId is null ? 0 : 1;
    }

    public async Task<IReadOnlyList<ZoneMembership>> MembershipsAsync(CancellationToken ct = default)
    {
        var documents = await Postal.Find(FilterDefinition<ZoneMembershipDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        return [.. documents.Select(d => d.ToDomain())];
    }

    /// <summary>
    /// Each call inserts a fresh row, so reopening a postal code adds a new row rather than
    /// reviving the closed one.
    /// </summary>
    public Task AddMembershipAsync(ZoneMembership membership, CancellationToken ct = default) =>
        Postal.InsertOneAsync(ZoneMembershipDocument.From(membership), cancellationToken: ct);

    /// <summary>
    /// Only a row that is still open for this zone and code is matched, and it gets valid_to = on
    /// while its open flag is removed. A second close for the same pair then matches nothing. If
    /// several open rows exist, UpdateOne closes just one of them.
    /// </summary>
    public Task CloseMembershipAsync(string zoneId, string postalCode, DateOnly on, CancellationToken ct = default) =>
        Postal.UpdateOneAsync(m => m.ZoneId == zoneId && m.PostalCode == postalCode && m.Open == true,
            Builders<ZoneMembershipDocument>.Update
                .Set(m => m.ValidTo, on.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Unset(m => m.Open), cancellationToken: ct);

    /// <summary>
    /// This name identifies an index that DropOpenOwnerIndexAsync removes; EnsureIndexesAsync never
    /// creates it.
    /// </summary>
    internal const string OpenOwnerIndex = "one_open_owner_per_code";
    /// <summary>
    /// Creates only a non-unique ascending index on zone_id, which serves the per-zone filters in
    /// DeleteAsync.
    /// </summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default) =>
        Postal.Indexes.CreateOneAsync(new CreateIndexModel<ZoneMembershipDocument>(
            Builders<ZoneMembershipDocument>.IndexKeys.Ascending(m => m.ZoneId)), cancellationToken: ct);
    /// <summary>
    /// The work is delegated to MongoRateStore.DropIndexAsync, and the returned count comes from
    /// that helper.
    /// </summary>
    internal Task<int> DropOpenOwnerIndexAsync(CancellationToken ct = default) =>
        MongoRateStore.DropIndexAsync<ZoneMembershipDocument>(Postal.Indexes, OpenOwnerIndex, ct);
}
