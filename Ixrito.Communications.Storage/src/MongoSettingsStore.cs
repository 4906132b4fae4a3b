/*
 * Stores the communications defaults as one document under the fixed id "settings", in a
 * collection that has the same name. Reading before anything has been saved yields a fresh
 * CommunicationsSettings rather than null. Saving upserts against that fixed id.
 */
using Ixrito.Communications.Application.Messages;
using MongoDB.Driver;
namespace Ixrito.Communications.Storage;
/// <summary>The defaults, MongoDB — a singleton collection holding one document.</summary>
public sealed class MongoSettingsStore : ISettingsStore
{
	/// <summary>The id the single document is stored under.</summary>
	public const string SingletonId = "settings";
	private readonly IMongoCollection<SettingsDocument> _settings;
	public MongoSettingsStore(string connectionString, string? database = null)
		: this(new CommunicationsDatabase(connectionString, database)) { }
	public MongoSettingsStore(CommunicationsDatabase database)
	{
		_settings = database.Db.GetCollection<SettingsDocument>(SingletonId);
	}
	/// <summary>
	/// Nothing needs indexing here, because the only query is the lookup by the fixed id.
	/// </summary>
	internal Task EnsureIndexesAsync(CancellationToken ct = default) => Task.CompletedTask;
	public async Task<CommunicationsSettings> GetAsync(CancellationToken ct = default)
	{
		var doc = await _settings.Find(s => s.Id == SingletonId)
			.FirstOrDefaultAsync(ct).ConfigureAwait(false);
		return doc?.ToDomain() ?? new CommunicationsSettings();
	}
	public Task SaveAsync(CommunicationsSettings settings, CancellationToken ct = default)
	{
		var doc = SettingsDocument.From(settings);
		return _settings.ReplaceOneAsync(s => s.Id == SingletonId, doc,
			new ReplaceOptions { IsUpsert = true }, ct);
	}
}
