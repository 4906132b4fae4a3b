/*
 * Persists outgoing messages, their delivery attempts and suppressed addresses in three MongoDB
 * collections of one communications database, and answers the queries the outbox needs. A message
 * is inserted once on acceptance and then replaced whole on each state change, while attempts and
 * suppressions are upserted so that repeats overwrite. DueAsync hands queued messages to the
 * sender oldest first, ListAsync and GetAsync serve browsing, and ReportAsync reduces counts and
 * medians on the server. EnsureIndexesAsync creates the query indexes and the TTL index, which
 * SetRetentionAsync later retunes after reading the server's value through RetentionAsync.
 */
using System.Text.RegularExpressions;
using Ixrito.Communications.Application.Messages;
using Ixrito.Communications.Application.Reporting;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Communications.Storage;

/// <summary>MongoDB-backed <see cref="IMessageStore"/> — the production outbox. <c>AcceptAsync</c> inserts on the
/// message's own id, so Mongo's duplicate-key error <em>is</em> the dedup pre-check.</summary>
public sealed class MongoMessageStore : IMessageStore
{
    /// <summary>
    /// The collection names are fixed, so every store built over the same database reads and writes
    /// the same rows.
    /// </summary>
    private readonly IMongoCollection<MessageDocument> _messages;
    private readonly IMongoCollection<AttemptDocument> _attempts;
    private readonly IMongoCollection<SuppressionDocument> _suppressions;

    /// <summary>
    /// Builds the database from a connection string; a null name falls through to the name
    /// CommunicationsDatabase resolves.
    /// </summary>
    public MongoMessageStore(string connectionString, string? database = null)
        : this(new CommunicationsDatabase(connectionString, database))
    {
    }

    public MongoMessageStore(CommunicationsDatabase database)
    {
        _messages = database.Db.GetCollection<MessageDocument>("messages");
        _attempts = database.Db.GetCollection<AttemptDocument>("attempts");
        _suppressions = database.Db.GetCollection<SuppressionDocument>("suppressions");
    }

    /// <summary>A fresh communications database is slow without these: <see cref="DueAsync"/> is a queue poll, and
    /// the message list is a full scan-and-sort until <c>state</c>/<c>acceptedAt</c> is indexed.
    /// Also the TTL on the outbox — see <see cref="DefaultRetention"/>.</summary>
    internal async Task EnsureIndexesAsync(TimeSpan? retention = null, CancellationToken ct = default)
    {
        // Serves ListAsync filtered by state and sorted newest first, and the State equality plus
        // AcceptedAt cutoff of DueAsync.
        await _messages.Indexes.CreateOneAsync(
            new CreateIndexModel<MessageDocument>(Builders<MessageDocument>.IndexKeys.Ascending(m => m.State).Descending(m => m.AcceptedAt)), cancellationToken: ct).ConfigureAwait(false);
        // Serves ListAsync filtered by module, again newest first.
        await _messages.Indexes.CreateOneAsync(
            new CreateIndexModel<MessageDocument>(Builders<MessageDocument>.IndexKeys.Ascending(m => m.Module).Descending(m => m.AcceptedAt)), cancellationToken: ct).ConfigureAwait(false);
        // A null retention means DefaultRetention; an existing TTL with a different value is
        // retuned rather than re-created.
        await SetRetentionAsync(retention ?? DefaultRetention, ct).ConfigureAwait(false);
        // Lets AttemptsAsync find one message's attempts already in Number order.
        await _attempts.Indexes.CreateOneAsync(
            new CreateIndexModel<AttemptDocument>(Builders<AttemptDocument>.IndexKeys.Ascending(a => a.MessageId).Ascending(a => a.Number)), cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>How long outbox rows live, counted from acceptance, before the TTL index removes them.</summary>
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(90);

    /// <summary>
    /// RetentionAsync finds the TTL index by this name and collMod addresses it by this name, so
    /// both depend on it matching the index that was created.
    /// </summary>
    internal const string RetentionIndex = "AcceptedAt_1";

    /// <summary>Current outbox retention, or <c>null</c> when no TTL index exists yet.</summary>
    internal async Task<TimeSpan?> RetentionAsync(CancellationToken ct = default)
    {
        // Scans every index spec on the messages collection; an index with this name but no
        // numeric expireAfterSeconds is skipped, which yields null.
        using var cursor = await _messages.Indexes.ListAsync(ct).ConfigureAwait(false);
        foreach (var index in await cursor.ToListAsync(ct).ConfigureAwait(false))
        {
            if (index.GetValue("name", "").AsString != RetentionIndex) continue;
            if (index.TryGetValue("expireAfterSeconds", out var seconds) && seconds.IsNumeric)
                return TimeSpan.FromSeconds(seconds.ToDouble());
        }
        return null;
    }

    /// <summary>Mongo refuses to re-create an index under the same name with a different TTL, so adopting a new one
    /// retunes in place.</summary>
    internal async Task SetRetentionAsync(TimeSpan retention, CancellationToken ct = default)
    {
        // Zero or negative is refused before any server call.
        if (retention <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(retention), retention, "retention must be positive");

        // Three cases: no index yet creates one, a different value is changed in place, and an
        // equal value does nothing.
        var current = await RetentionAsync(ct).ConfigureAwait(false);
        if (current is null)
        {
            await _messages.Indexes.CreateOneAsync(
                new CreateIndexModel<MessageDocument>(
                    Builders<MessageDocument>.IndexKeys.Ascending(m => m.AcceptedAt),
                    new CreateIndexOptions { Name = RetentionIndex, ExpireAfter = retention }),
                cancellationToken: ct).ConfigureAwait(false);
        }
        else if (current != retention)
        {
            // The cast drops fractional seconds, so a retention of 90.5 seconds is stored as 90.
            await _messages.Database.RunCommandAsync<BsonDocument>(new BsonDocument
            {
                { "collMod", _messages.CollectionNamespace.CollectionName },
                { "index", new BsonDocument { { "name", RetentionIndex }, { "expireAfterSeconds", (long)retention.TotalSeconds } } },
            }, cancellationToken: ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A duplicate id surfaces to the caller as the driver's write exception; nothing is caught
    /// here.
    /// </summary>
    public Task AcceptAsync(Message message, CancellationToken ct = default) =>
        _messages.InsertOneAsync(MessageDocument.From(message), cancellationToken: ct);

    /// <summary>
    /// Replaces the whole document by id without upsert, so an id that was never accepted matches
    /// nothing and nothing is written.
    /// </summary>
    public Task UpdateAsync(Message message, CancellationToken ct = default) =>
        _messages.ReplaceOneAsync(m => m.Id == message.Id, MessageDocument.From(message), cancellationToken: ct);

    public Task AddAttemptAsync(Attempt attempt, CancellationToken ct = default)
    {
        // replace-as-upsert: recording the same attempt twice must not write two rows.
        var doc = AttemptDocument.From(attempt);
        // Matches on the id that AttemptDocument.From builds, so two calls mapping to the same id
        // leave one row holding the later contents.
        return _attempts.ReplaceOneAsync(a => a.Id == doc.Id, doc, new ReplaceOptions { IsUpsert = true }, ct);
    }

    public async Task<IReadOnlyList<ModuleReport>> ReportAsync(DateTimeOffset since, CancellationToken ct = default)
    {
        // Accepted-at is the axis of the report. One aggregation returns the outcome counts and the median delivery
        // time per module, already reduced on the server. Medians only over delivered mail with a resolution time.
        var elapsed = new BsonDocument("$cond", new BsonArray
        {
            new BsonDocument("$and", new BsonArray
            {
                new BsonDocument("$eq", new BsonArray { "$State", nameof(MessageState.Delivered) }),
                new BsonDocument("$ne", new BsonArray { "$ResolvedAt", BsonNull.Value }),
            }),
            new BsonDocument("$subtract", new BsonArray { "$ResolvedAt", "$AcceptedAt" }),
            BsonNull.Value,
        });
        // Groups by Module. "accepted" counts every matched row, each CountWhere counts the rows
        // in one outcome state, and $median skips the nulls that elapsed yields for other rows.
        // Subtracting two dates gives milliseconds, so a message accepted at 10:00:00 and resolved
        // at 10:00:02.5 contributes 2500.
        var projection = new BsonDocument
        {
            { "_id", "$Module" },
            { "accepted", new BsonDocument("$sum", 1) },
            { "delivered", CountWhere(nameof(MessageState.Delivered)) },
            { "bounced", CountWhere(nameof(MessageState.Bounced)) },
            { "failed", CountWhere(nameof(MessageState.Failed)) },
            { "medianMs", new BsonDocument("$median", new BsonDocument { { "input", elapsed }, { "method", "approximate" } }) },
        };

        // Only rows accepted at or after since, compared in UTC, reach the group stage; if no rows
        // match, the result is an empty list.
        var groups = await _messages.Aggregate()
            .Match(Builders<MessageDocument>.Filter.Gte(m => m.AcceptedAt, since.UtcDateTime))
            .Group(projection)
            .ToListAsync(ct).ConfigureAwait(false);

        // A group whose Module is missing or not a string gets an empty name. A group with no
        // delivered mail that has a resolution time has a null median, which maps to a null
        // TimeSpan.
        return groups.Select(r => new ModuleReport(
            r["_id"].IsString ? r["_id"].AsString : "",
            r["accepted"].ToInt32(),
            r["delivered"].ToInt32(),
            r["bounced"].ToInt32(),
            r["failed"].ToInt32(),
            r.TryGetValue("medianMs", out var median) && median.IsNumeric ? TimeSpan.FromMilliseconds(median.ToDouble()) : null)).ToList();
    }

    /// <summary>
    /// Yields 1 per row whose State equals the given name and 0 otherwise, summed over the group:
    /// for rows Delivered, Failed and Delivered, the Delivered count is 2.
    /// </summary>
    internal static BsonDocument CountWhere(string state) => new("$sum",
        new BsonDocument("$cond", new BsonArray { new BsonDocument("$eq", new BsonArray { "$State", state }), 1, 0 }));

    public async Task<IReadOnlyList<Message>> ListAsync(MessageQuery query, CancellationToken ct = default)
    {
        // The state is stored by its name, so the state filter is a plain equality match. All filters run server-side.
        var filters = new List<FilterDefinition<MessageDocument>>();
        if (query.State is { } state)
            filters.Add(Builders<MessageDocument>.Filter.Eq(m => m.State, state.ToString()));
        // An empty module string counts as no filter, the same as null.
        if (query.Module is { Length: > 0 } module)
            filters.Add(Builders<MessageDocument>.Filter.Eq(m => m.Module, module));
        // Search matches address, subject or module as a case-insensitive substring, or the exact id.
        if (query.Search is { Length: > 0 } search)
        {
            // Regex.Escape makes the search text literal, so "a.b" matches only "a.b" and not
            // "axb"; the i option ignores case.
            var contains = new BsonRegularExpression(Regex.Escape(search), "i");
            filters.Add(Builders<MessageDocument>.Filter.Or(
                Builders<MessageDocument>.Filter.Regex(m => m.Address, contains),
                Builders<MessageDocument>.Filter.Regex(m => m.Subject, contains),
                Builders<MessageDocument>.Filter.Regex(m => m.Module, contains),
                Builders<MessageDocument>.Filter.Eq(m => m.Id, search)));
        }
        // Filters combine with AND; with none, every message is a candidate before the limit.
        var filter = filters.Count == 0 ? Builders<MessageDocument>.Filter.Empty : Builders<MessageDocument>.Filter.And(filters);

        var docs = await _messages.Find(filter)
            .SortByDescending(m => m.AcceptedAt)
            .Limit(query.Take)
            .ToListAsync(ct).ConfigureAwait(false);
        return docs.Select(d => d.ToDomain()).ToList();
    }

    public async Task<Message?> GetAsync(string id, CancellationToken ct = default)
    {
        var doc = await _messages.Find(m => m.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return doc?.ToDomain();
    }

    public async Task<IReadOnlyList<Attempt>> AttemptsAsync(string messageId, CancellationToken ct = default)
    {
        // Ascending Number returns the attempts in the order they were numbered.
        var docs = await _attempts.Find(a => a.MessageId == messageId)
            .SortBy(a => a.Number)
            .ToListAsync(ct).ConfigureAwait(false);
        return docs.Select(d => d.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<Message>> DueAsync(DateTimeOffset asOf, int take = 50, CancellationToken ct = default)
    {
        // Only Queued messages accepted at or before asOf are returned, oldest first, so the
        // longest-waiting go out first; take caps the batch, at 50 by default.
        var docs = await _messages.Find(m => m.State == nameof(MessageState.Queued)
                && m.AcceptedAt <= StoredTime.Store(asOf))
            .SortBy(m => m.AcceptedAt)
            .Limit(take)
            .ToListAsync(ct).ConfigureAwait(false);
        return docs.Select(d => d.ToDomain()).ToList();
    }

    public Task SuppressAsync(Suppression suppression, CancellationToken ct = default)
    {
        var doc = SuppressionDocument.From(suppression);
        // Keyed by address rather than by an id, so suppressing the same address again replaces
        // its row instead of adding another.
        return _suppressions.ReplaceOneAsync(s => s.Address == doc.Address, doc, new ReplaceOptions { IsUpsert = true }, ct);
    }

    /// <summary>
    /// Uses exact equality on the stored address string; any matching row means the address is
    /// suppressed.
    /// </summary>
    public Task<bool> IsSuppressedAsync(string address, CancellationToken ct = default) =>
        _suppressions.Find(s => s.Address == address).AnyAsync(ct);

    public async Task<IReadOnlyList<Suppression>> SuppressionsAsync(int take = 200, CancellationToken ct = default)
    {
        // Returns the newest suppressions first by At, at most take rows (200 by default).
        var docs = await _suppressions.Find(Builders<SuppressionDocument>.Filter.Empty)
            .SortByDescending(s => s.At)
            .Limit(take)
            .ToListAsync(ct).ConfigureAwait(false);
        return docs.Select(d => d.ToDomain()).ToList();
    }
}
