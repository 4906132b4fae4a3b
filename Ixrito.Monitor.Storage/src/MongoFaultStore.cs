using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Monitor.Storage;

using Ixrito.Monitor.Application;
using Ixrito.Persistence;

/// <summary>
/// The monitor's <see cref="IFaultStore"/> over MongoDB: every occurrence is a row in
/// <c>occurrences</c>, and its fingerprint's row in <c>groups</c> is folded in the same call by one
/// atomic upsert, so two processes capturing the same fault never lose a count. Occurrences expire
/// through a TTL index on their time (<see cref="SetRetentionAsync"/>); groups are kept.
/// </summary>
public sealed class MongoFaultStore : IFaultStore
{
    /// <summary>The name MongoDB gives an ascending index on <c>At</c>; the TTL lives on it.</summary>
    internal const string RetentionIndex = "At_1";

    /// <summary>The levels in the order the store lists them: worst first.</summary>
    private static readonly FaultLevel[] WorstFirst = [FaultLevel.Critical, FaultLevel.Error, FaultLevel.Warning];

    private readonly IMongoCollection<FaultDocument> _occurrences;
    private readonly IMongoCollection<FaultGroupDocument> _groups;
    private readonly TimeProvider _clock;

    /// <param name="connectionString">The MongoDB connection string.</param>
    /// <param name="database">The module's database; resolved for "monitor" when null.</param>
    /// <param name="clock">What "now" is when a retention is shortened; the system clock when null.</param>
    public MongoFaultStore(string connectionString, string? database = null, TimeProvider? clock = null)
    {
        var db = DocumentDatabase.Connect(connectionString, database ?? DocumentDatabaseName.Resolve("monitor"));
        _occurrences = db.GetCollection<FaultDocument>("occurrences");
        _groups = db.GetCollection<FaultGroupDocument>("groups");
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>How long occurrences are kept on a fresh store: what the Settings page shows until
    /// someone changes it.</summary>
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(30);

    /// <summary>
    /// The indexes the store's reads use, and the occurrences' TTL: <paramref name="retention"/> when
    /// given; without one, the retention already set stays, and a fresh store gets
    /// <see cref="DefaultRetention"/>.
    /// </summary>
    public async Task EnsureIndexesAsync(TimeSpan? retention = null, CancellationToken ct = default)
    {
        await DocumentIndexes.EnsureAsync(_occurrences,
        [
            // OccurrencesAsync: one fingerprint, newest first.
            new CreateIndexModel<FaultDocument>(Builders<FaultDocument>.IndexKeys
                .Ascending(f => f.Fingerprint).Descending(f => f.At)),
        ], ct: ct).ConfigureAwait(false);
        await DocumentIndexes.EnsureAsync(_groups,
        [
            // GroupsAsync and CountsAsync: open or not, most recent first.
            new CreateIndexModel<FaultGroupDocument>(Builders<FaultGroupDocument>.IndexKeys
                .Ascending(g => g.Resolved).Ascending(g => g.Level).Descending(g => g.LastSeen)),
            new CreateIndexModel<FaultGroupDocument>(Builders<FaultGroupDocument>.IndexKeys
                .Ascending(g => g.App).Ascending(g => g.Resolved)),
        ], ct: ct).ConfigureAwait(false);
        var keep = retention ?? await RetentionAsync(ct).ConfigureAwait(false) ?? DefaultRetention;
        await SetRetentionAsync(keep, ct).ConfigureAwait(false);
    }

    /// <summary>How long an occurrence is kept, or <see langword="null"/> while no TTL index exists.</summary>
    public async Task<TimeSpan?> RetentionAsync(CancellationToken ct = default)
    {
        using var cursor = await _occurrences.Indexes.ListAsync(ct).ConfigureAwait(false);
        foreach (var index in await cursor.ToListAsync(ct).ConfigureAwait(false))
        {
            if (index.GetValue("name", "").AsString != RetentionIndex) continue;
            if (index.TryGetValue("expireAfterSeconds", out var seconds) && seconds.IsNumeric)
                return TimeSpan.FromSeconds(seconds.ToDouble());
        }
        return null;
    }

    /// <summary>
    /// Keeps occurrences for <paramref name="retention"/>: creates the TTL index, or retunes it in
    /// place. A shorter window deletes what is already older than it at once, rather than on the
    /// server's next TTL pass.
    /// </summary>
    public async Task SetRetentionAsync(TimeSpan retention, CancellationToken ct = default)
    {
        if (retention <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(retention), retention, "retention must be positive");

        var current = await RetentionAsync(ct).ConfigureAwait(false);
        if (current is null)
        {
            await _occurrences.Indexes.CreateOneAsync(
                new CreateIndexModel<FaultDocument>(
                    Builders<FaultDocument>.IndexKeys.Ascending(f => f.At),
                    new CreateIndexOptions { Name = RetentionIndex, ExpireAfter = retention }),
                cancellationToken: ct).ConfigureAwait(false);
        }
        else if (current != retention)
        {
            // collMod retunes the index without dropping it, so nothing goes unexpired meanwhile.
            await _occurrences.Database.RunCommandAsync<BsonDocument>(new BsonDocument
            {
                { "collMod", _occurrences.CollectionNamespace.CollectionName },
                { "index", new BsonDocument { { "name", RetentionIndex }, { "expireAfterSeconds", (long)retention.TotalSeconds } } },
            }, cancellationToken: ct).ConfigureAwait(false);
        }

        if (current is null || retention < current)
        {
            var cutoff = StoredTime.Store(_clock.GetUtcNow() - retention);
            await _occurrences.DeleteManyAsync(f => f.At < cutoff, ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// The occurrence is inserted under its own id, so a capture retried with the same fault is
    /// refused by the database and is not counted twice. A later occurrence reopens a resolved group.
    /// </remarks>
    public async Task CaptureAsync(Fault fault, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fault);
        var row = FaultDocument.From(fault);
        row.At = StoredTime.Store(fault.At);
        try
        {
            await _occurrences.InsertOneAsync(row, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (MongoWriteException e) when (e.WriteError?.Category == ServerErrorCategory.DuplicateKey)
        {
            return;
        }

        var u = Builders<FaultGroupDocument>.Update;
        var fold = u.Inc(g => g.Count, 1L)
            .Min(g => g.FirstSeen, row.At)
            .Max(g => g.LastSeen, row.At)
            .Set(g => g.App, row.App)
            .Set(g => g.Module, row.Module)
            .Set(g => g.Surface, row.Surface)
            .Set(g => g.Level, row.Level)
            .Set(g => g.Type, row.Type)
            .Set(g => g.Message, row.Message)
            .Set(g => g.Resolved, false)
            .Unset(g => g.ResolvedAt)
            .Unset(g => g.ResolvedBy)
            .SetOnInsert(g => g.Acknowledged, false);
        var options = new UpdateOptions { IsUpsert = true };
        try
        {
            await _groups.UpdateOneAsync(g => g.Fingerprint == row.Fingerprint, fold, options, ct).ConfigureAwait(false);
        }
        catch (MongoWriteException e) when (e.WriteError?.Category == ServerErrorCategory.DuplicateKey)
        {
            // Two first occurrences raced to insert the group; the loser folds into the winner's row.
            await _groups.UpdateOneAsync(g => g.Fingerprint == row.Fingerprint, fold, options, ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    /// <remarks>Worst level first, most recent first within a level.</remarks>
    public async Task<IReadOnlyList<FaultGroup>> GroupsAsync(FaultQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var f = Builders<FaultGroupDocument>.Filter;
        var filter = f.Empty;
        if (query.App is { } app) filter &= f.Eq(g => g.App, app);
        if (query.Module is { } module) filter &= f.Eq(g => g.Module, module);
        if (!query.IncludeResolved) filter &= f.Eq(g => g.Resolved, false);

        List<FaultGroup> groups = [];
        foreach (var level in WorstFirst)
        {
            if (groups.Count >= query.Take) break;
            if (query.MinLevel is { } min && level < min) continue;
            var rows = await _groups.Find(filter & f.Eq(g => g.Level, level.ToString()))
                .SortByDescending(g => g.LastSeen)
                .Limit(query.Take - groups.Count)
                .ToListAsync(ct).ConfigureAwait(false);
            groups.AddRange(rows.Select(r => r.ToDomain()));
        }
        return groups;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Fault>> OccurrencesAsync(string fingerprint, int take = 50, CancellationToken ct = default)
    {
        var rows = await _occurrences.Find(o => o.Fingerprint == fingerprint)
            .SortByDescending(o => o.At)
            .Limit(take)
            .ToListAsync(ct).ConfigureAwait(false);
        return rows.Select(r => r.ToDomain()).ToList();
    }

    /// <inheritdoc />
    public Task SetAcknowledgedAsync(string fingerprint, FaultStamp? acknowledgement, CancellationToken ct = default)
    {
        var u = Builders<FaultGroupDocument>.Update;
        var update = acknowledgement is { } stamp
            ? u.Set(g => g.Acknowledged, true).Set(g => g.AcknowledgedAt, StoredTime.Store(stamp.At)).Set(g => g.AcknowledgedBy, stamp.By)
            : u.Set(g => g.Acknowledged, false).Unset(g => g.AcknowledgedAt).Unset(g => g.AcknowledgedBy);
        return _groups.UpdateOneAsync(g => g.Fingerprint == fingerprint, update, cancellationToken: ct);
    }

    /// <inheritdoc />
    public Task SetResolvedAsync(string fingerprint, FaultStamp? resolution, CancellationToken ct = default)
    {
        var u = Builders<FaultGroupDocument>.Update;
        var update = resolution is { } stamp
            ? u.Set(g => g.Resolved, true).Set(g => g.ResolvedAt, StoredTime.Store(stamp.At)).Set(g => g.ResolvedBy, stamp.By)
            : u.Set(g => g.Resolved, false).Unset(g => g.ResolvedAt).Unset(g => g.ResolvedBy);
        return _groups.UpdateOneAsync(g => g.Fingerprint == fingerprint, update, cancellationToken: ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> AppsAsync(CancellationToken ct = default)
    {
        using var cursor = await _groups.DistinctAsync(g => g.App, Builders<FaultGroupDocument>.Filter.Empty, cancellationToken: ct)
            .ConfigureAwait(false);
        var apps = await cursor.ToListAsync(ct).ConfigureAwait(false);
        return apps.Where(a => a.Length > 0).Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <inheritdoc />
    /// <remarks>
    /// Open, new, arriving, awaiting acknowledgement and the per-app split count the open groups;
    /// the per-day series counts every group first seen on each of the last <c>Days</c> UTC days,
    /// resolved or not, oldest day first, a day with none included.
    /// </remarks>
    public async Task<FaultCounts> CountsAsync(FaultCountsQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var f = Builders<FaultGroupDocument>.Filter;
        var scope = query.App is { } app ? f.Eq(g => g.App, app) : f.Empty;

        var open = (await _groups.Find(scope & f.Eq(g => g.Resolved, false)).ToListAsync(ct).ConfigureAwait(false))
            .Select(r => r.ToDomain()).ToList();
        var days = Math.Max(0, query.Days);
        var firstDay = query.Today.AddDays(1 - days);
        var from = firstDay.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var recent = await _groups.Find(scope & f.Gte(g => g.FirstSeen, from))
            .Project(g => new { g.FirstSeen, g.Level })
            .ToListAsync(ct).ConfigureAwait(false);

        return new FaultCounts(
            Fold(open.Select(g => g.Level)),
            open.Count(g => g.FirstSeen >= query.NewSince),
            open.Count(g => g.LastSeen >= query.ArrivingSince),
            open.Count(g => !g.Acknowledged),
            open.GroupBy(g => g.Origin.App)
                .Select(a => new AppFaultCounts(a.Key, Fold(a.Select(g => g.Level))))
                .OrderByDescending(a => a.Open.Total).ThenBy(a => a.App, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Enumerable.Range(0, days)
                .Select(i => firstDay.AddDays(i))
                .Select(day => new DayFaultCounts(day, Fold(recent
                    .Where(r => DateOnly.FromDateTime(r.FirstSeen) == day)
                    .Select(r => Enum.Parse<FaultLevel>(r.Level)))))
                .ToList());
    }

    private static LevelCounts Fold(IEnumerable<FaultLevel> levels) =>
        levels.Aggregate(LevelCounts.Zero, (counts, level) => counts.Plus(level));
}
