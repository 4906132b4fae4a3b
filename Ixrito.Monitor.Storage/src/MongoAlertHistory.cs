using MongoDB.Driver;

namespace Ixrito.Monitor.Storage;

using Ixrito.Monitor.Application;
using Ixrito.Persistence;
using global::MongoDB.Driver;

/// <summary>
/// Alert history kept inside each group's own Mongo document as
/// <c>LastAlertedAt</c> + <c>AlertClaimedUntil</c>. It changes only through
/// conditional atomic updates on that single document, so replicas need no
/// multi-statement transaction to agree on who delivers an alert.
/// </summary>
public sealed class MongoAlertHistory : IAlertHistory
{
    private readonly IMongoCollection<FaultGroupDocument> _groups;

    public MongoAlertHistory(string connectionString, string? database = null)
    {
        var db = DocumentDatabase.Connect(connectionString, database ?? DocumentDatabaseName.Resolve("monitor"));
        _groups = db.GetCollection<FaultGroupDocument>("groups");
    }

    /// <inheritdoc />
    public async Task<DateTimeOffset?> LastAlertedAsync(string fingerprint, CancellationToken ct = default)
    {
        // Projecting only LastAlertedAt keeps the read small; FirstOrDefault gives null when no
        // group has this fingerprint.
        var row = await _groups.Find(g => g.Fingerprint == fingerprint)
            .Project(g => g.LastAlertedAt)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // A group with no document and a group never alerted both come back as null, so callers
        // cannot tell them apart; the driver reads dates with an unspecified kind, so the value is
        // stamped as UTC here.
        return row is null ? null : new DateTimeOffset(DateTime.SpecifyKind(row.Value, DateTimeKind.Utc));
    }

    /// <inheritdoc />
    public async Task<bool> TryClaimAsync(string fingerprint, DateTimeOffset? lastAlertedAt, DateTimeOffset now, DateTimeOffset claimedUntil, CancellationToken ct = default)
    {
        // The claim succeeds only if nobody alerted since this replica read
        // LastAlertedAt and any outstanding claim has already lapsed, as one
        // targeted conditional update.
        var f = Builders<FaultGroupDocument>.Filter;
        // Matching on the LastAlertedAt value this replica read means a delivery recorded in
        // between changes it and makes this claim fail; a null value matches only a group never
        // alerted.
        var filter = f.Eq(g => g.Fingerprint, fingerprint)
            & f.Eq(g => g.LastAlertedAt, lastAlertedAt?.UtcDateTime)
            & (f.Eq(g => g.AlertClaimedUntil, null) | f.Lte(g => g.AlertClaimedUntil, now.UtcDateTime));
        var result = await _groups.UpdateOneAsync(
            filter,
            Builders<FaultGroupDocument>.Update.Set(g => g.AlertClaimedUntil, claimedUntil.UtcDateTime), cancellationToken: ct)
            .ConfigureAwait(false);
        // ModifiedCount is 1 only when the filter matched and the claim was written; a missing
        // group or a lost race both return false.
        return result.ModifiedCount == 1;
    }

    /// <inheritdoc />
    public Task RecordAlertedAsync(string fingerprint, DateTimeOffset at, CancellationToken ct = default)
        => _groups.UpdateOneAsync(
            g => g.Fingerprint == fingerprint,
            Builders<FaultGroupDocument>.Update.Set(g => g.LastAlertedAt, at.UtcDateTime).Unset(g => g.AlertClaimedUntil),
            cancellationToken: ct);

    /// <inheritdoc />
    public Task ReleaseClaimAsync(string fingerprint, DateTimeOffset claimedUntil, CancellationToken ct = default)
        => _groups.UpdateOneAsync(
            g => g.Fingerprint == fingerprint && g.AlertClaimedUntil == claimedUntil.UtcDateTime,
            Builders<FaultGroupDocument>.Update.Unset(g => g.AlertClaimedUntil),
            cancellationToken: ct);
}
