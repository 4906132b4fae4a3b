/*
 * Keeps the single alert threshold as one document with a fixed id in the "alert_threshold"
 * collection, converting between the domain AlertThreshold and a flat document holding the level
 * name, an occurrence count and whole seconds. GetAsync looks up that fixed id and returns null
 * until a threshold has been saved. SaveAsync replaces the document with upsert, so the first save
 * creates it and every later save overwrites it.
 */
using System.Linq.Expressions;
using System.Text.Json;
using MongoDB.Driver;

namespace Ixrito.Monitor.Storage;

using Ixrito.Monitor.Application;
using Ixrito.Persistence;
using global::MongoDB.Bson.Serialization.Attributes;
using global::MongoDB.Driver;

/// <summary>
/// The one alert threshold, stored as a single fixed settings document.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class AlertThresholdDocument
{
    public const string OnlyId = "threshold";

    [BsonId]
    public string Id { get; set; } = OnlyId;
    public string MinLevel { get; set; } = "Error";
    public int MinOccurrences { get; set; }
    public long QuietSeconds { get; set; }

    /// <summary>
    /// Enum.Parse throws if the stored level text is not a FaultLevel name.
    /// </summary>
    public AlertThreshold ToDomain() => new(Enum.Parse<FaultLevel>(MinLevel), MinOccurrences, TimeSpan.FromSeconds(QuietSeconds));

    /// <summary>
    /// The long cast drops fractional seconds, so a 90.7 second quiet period is stored as 90 and
    /// reads back as 90 seconds.
    /// </summary>
    public static AlertThresholdDocument From(AlertThreshold t) => new()
    {
        MinLevel = t.MinLevel.ToString(), MinOccurrences = t.MinOccurrences, QuietSeconds = (long)t.Quiet.TotalSeconds
    };
}

public sealed class MongoAlertThresholdStore : IAlertThresholdStore
{
    private readonly IMongoCollection<AlertThresholdDocument> _threshold;

    public MongoAlertThresholdStore(string connectionString, string? database = null)
    {
        var db = DocumentDatabase.Connect(connectionString, database ?? DocumentDatabaseName.Resolve("monitor"));
        _threshold = db.GetCollection<AlertThresholdDocument>("alert_threshold");
    }

    /// <inheritdoc />
    public async Task<AlertThreshold?> GetAsync(CancellationToken ct = default)
        => (await _threshold.Find(d => d.Id == AlertThresholdDocument.OnlyId).FirstOrDefaultAsync(ct).ConfigureAwait(false))?.ToDomain();

    /// <inheritdoc />
    public Task SaveAsync(AlertThreshold threshold, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(threshold);
        return _threshold.ReplaceOneAsync(
            d => d.Id == AlertThresholdDocument.OnlyId,
            AlertThresholdDocument.From(threshold),
            new ReplaceOptions { IsUpsert = true },
            ct);
    }
}
