using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

[BsonIgnoreExtraElements]
public sealed class LaneDocument
{
    // The lane's own code.
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("name")]            public string Name { get; set; } = "";
    [BsonElement("locode")]          public string Port { get; set; } = "";
    [BsonElement("originTerminalId")] public string Origin { get; set; } = "";
    [BsonElement("destKind")]        public string DestinationKind { get; set; } = nameof(LaneDestinationKind.Facility);
    [BsonElement("destRef")]         public string DestinationRef { get; set; } = "";
    [BsonElement("miles")] public int? Miles { get; set; }

    /// <summary>
    /// A stored kind that no longer parses reads back as Facility rather than failing the load.
    /// </summary>
    public Lane ToDomain() => new(
        Id, Name, Port, Origin,
        Enum.TryParse<LaneDestinationKind>(DestinationKind, out var kind)
            ? kind : LaneDestinationKind.Facility,
        DestinationRef, Miles);

    public static LaneDocument From(Lane lane) => new()
    {
        Id = lane.Code,
        Name = lane.Name,
        Port = lane.PortLocode,
        Origin = lane.OriginTerminalId,
        DestinationKind = lane.DestinationKind.ToString(),
        DestinationRef = lane.DestinationRef,
        Miles = lane.Miles,
    };
}

/// <summary>
/// MongoDB-backed lane catalog. One document per lane code.
///
/// A unique index over origin, destination kind and destination reference keeps one lane
/// per route.
/// </summary>
public sealed class MongoLaneStore : ILaneStore
{
    internal const string RouteIndex = "route_unique";

    private readonly Lazy<IMongoCollection<LaneDocument>> _collection;

    public MongoLaneStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        DatabaseName = string.IsNullOrEmpty(database) ? DocumentDatabaseName.Resolve("drayage") : database;
        var name = DatabaseName;
        _collection = new Lazy<IMongoCollection<LaneDocument>>(
            () => DocumentDatabase.Connect(connectionString, name).GetCollection<LaneDocument>("lanes"));
    }

    public string DatabaseName { get; }

    private IMongoCollection<LaneDocument> Lanes => _collection.Value;

    public async Task<Lane?> GetAsync(string code, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var document = await Lanes.Find(l => l.Id == code).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return document?.ToDomain();
    }

    public async Task<IReadOnlyList<Lane>> ListAsync(CancellationToken ct = default)
    {
        var lanes = new List<Lane>();
        // Lanes come back ordered by code, ascending.
        var documents = await Lanes.Find(FilterDefinition<LaneDocument>.Empty)
            .Sort(Builders<LaneDocument>.Sort.Ascending(l => l.Id))
            .ToListAsync(ct).ConfigureAwait(false);
        lanes.AddRange(documents.Select(d => d.ToDomain()));
        return lanes;
    }

    public async Task SaveAsync(Lane lane, bool create, CancellationToken ct = default)
    {
        var document = LaneDocument.From(lane);
        ReplaceOneResult? result = null;
        try
        {
            // A create inserts, so a code already on file collides on _id rather than being
            // overwritten.
            if (create)
                await Lanes.InsertOneAsync(document, cancellationToken: ct).ConfigureAwait(false);
            else
                result = await Lanes.ReplaceOneAsync(l => l.Id == document.Id,
                    document,
                    cancellationToken: ct).ConfigureAwait(false);
        }
        catch (MongoWriteException failure) when (failure.WriteError?.Category ==
                                                  ServerErrorCategory.DuplicateKey)
        {
            // The lookup by code runs only after the write failed, so it sees the lane that
            // already held the code, if any. An edit replaces by its own code, so only a create
            // can collide on it.
            throw new LaneConflictException(
                Conflict(failure.WriteError?.Details, create && await GetAsync(document.Id, ct)
                    .ConfigureAwait(false) is not null));
        }

        // An update of an unknown code matches nothing and becomes KeyNotFoundException; an insert
        // never reaches this.
        if (result is { MatchedCount: 0 })
            throw new KeyNotFoundException($"Lane {document.Id} does not exist.");
    }

    /// <summary>Unknown code is a no-op.</summary>
    public Task DeleteAsync(string code, CancellationToken ct = default)
    {
        // Unlike the other stores, a blank code throws here instead of being ignored.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return Lanes.DeleteOneAsync(l => l.Id == code, ct);
    }

    /// <summary>
    /// Tells the two collisions apart from the duplicate's `keyPattern`; without one, a document
    /// with this code is a code conflict, otherwise the route is what collided.
    /// </summary>
    internal static LaneConflict Conflict(BsonDocument? details, bool codeTaken)
    {
        // keyPattern names the fields of the index that collided, which beats guessing from the
        // code lookup.
        if (details is not null
            && details.TryGetValue("keyPattern", out BsonValue pattern)
            && pattern is BsonDocument keys)
        {
            // Route is checked first because only the route index contains originTerminalId.
            if (keys.Contains("originTerminalId")) return LaneConflict.Route;
            if (keys.Contains("_id")) return LaneConflict.Code;
        }

        // Without a key pattern the guess is by lookup: if a lane already has this code, the code
        // clashed.
        return codeTaken
            ? LaneConflict.Code
            : LaneConflict.Route;
    }

    /// <summary>
    /// Destination kind is stored as its enum name, so the unique route key compares names, e.g.
    /// "Facility", not numbers.
    /// </summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default) =>
        Lanes.Indexes.CreateOneAsync(
            new CreateIndexModel<LaneDocument>(
                Builders<LaneDocument>.IndexKeys
                    .Ascending(l => l.Origin)
                    .Ascending(l => l.DestinationKind)
                    .Ascending(l => l.DestinationRef),
                new CreateIndexOptions { Unique = true, Name = RouteIndex }),
            cancellationToken: ct);
}
