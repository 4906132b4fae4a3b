/*
 * Keeps alerts in the MongoDB "alerts" collection. It lists the newest alerts, sets the
 * acknowledged flag by id and inserts new alerts. RaiseAsync reports a duplicate-key rejection as
 * false rather than an exception, so raising an already stored alert is a no-op.
 */
using Ixrito.DataFactory.Application.Alerts;
using MongoDB.Driver;

namespace Ixrito.DataFactory.Storage;

public sealed class MongoAlertStore : IAlertStore
{
    private readonly IMongoCollection<AlertDocument> _alerts;

    public MongoAlertStore(FactoryDatabase database)
    {
        _alerts = database.Db.GetCollection<AlertDocument>("alerts");
    }

    public async Task<IReadOnlyList<Alert>> ListAsync(CancellationToken ct = default)
    {
        // Capped at 200 documents sorted by Raised descending, so alerts older than the newest 200
        // never appear here.
        List<AlertDocument> docs = await _alerts
            .Find(Builders<AlertDocument>.Filter.Empty)
            .SortByDescending(a => a.Raised)
            .Limit(200)
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public Task SetAcknowledgedAsync(string id, bool acknowledged, CancellationToken ct = default)
    {
        return _alerts.UpdateOneAsync(a => a.Id == id,
            Builders<AlertDocument>.Update.Set(a => a.Acknowledged, acknowledged), cancellationToken: ct);
    }

    public async Task<bool> RaiseAsync(Alert alert, CancellationToken ct = default)
    {
        try
        {
            await _alerts.InsertOneAsync(AlertDocument.From(alert), cancellationToken: ct)
                .ConfigureAwait(false);
            return true;
        }
        catch (MongoWriteException ex)
            when (ex.WriteError.Category == ServerErrorCategory.DuplicateKey)
        {
            return false;
        }
    }
}
