/*
 * Persists channels and their connections in two MongoDB collections, "channels" and
 * "connections", and maps each stored document to its domain type when reading it back. A
 * connection is kept apart from its channel and is found by the channel's id. Reading a channel
 * and reading its connection are separate calls, and either returns null when nothing is stored.
 * Both saves are upserts, so the first save inserts and later saves overwrite.
 */
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Messages;
using MongoDB.Driver;
namespace Ixrito.Communications.Storage;
/// <summary>channels and connections, MongoDB.</summary>
public sealed class MongoChannelStore : IChannelStore
{
	private readonly IMongoCollection<ChannelDocument> _channels;
	private readonly IMongoCollection<ConnectionDocument> _connections;
	public MongoChannelStore(string connectionString, string? database = null)
		: this(new CommunicationsDatabase(connectionString, database)) { }
	public MongoChannelStore(CommunicationsDatabase database)
	{
		_channels = database.Db.GetCollection<ChannelDocument>("channels");
		_connections = database.Db.GetCollection<ConnectionDocument>("connections");
	}
	/// <summary>
	/// The ascending index on Name backs the SortBy in ListAsync; it is not unique, so two channels
	/// may share a name.
	/// </summary>
	internal Task EnsureIndexesAsync(CancellationToken ct = default) =>
		_channels.Indexes.CreateOneAsync(new CreateIndexModel<ChannelDocument>(
			Builders<ChannelDocument>.IndexKeys.Ascending(c => c.Name)), cancellationToken: ct);
	public async Task<IReadOnlyList<Channel>> ListAsync(CancellationToken ct = default)
	{
		var found = await _channels.Find(Builders<ChannelDocument>.Filter.Empty)
			.SortBy(c => c.Name).ToListAsync(ct).ConfigureAwait(false);
		return found.Select(d => d.ToDomain()).ToList();
	}
	public async Task<Channel?> GetAsync(string id, CancellationToken ct = default)
	{
		var found = await _channels.Find(c => c.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
		return found?.ToDomain();
	}
	public Task SaveAsync(Channel channel, CancellationToken ct = default)
	{
		var doc = ChannelDocument.From(channel);
		// Upsert keyed on the document's Id: a missing channel is inserted, and an existing one
		// has its stored document replaced whole rather than patched field by field.
		return _channels.ReplaceOneAsync(c => c.Id == doc.Id, doc,
			new ReplaceOptions { IsUpsert = true }, ct);
	}
	public async Task<ChannelConnection?> ConnectionAsync(string channelId, CancellationToken ct = default)
	{
		var found = await _connections.Find(c => c.ChannelId == channelId)
			.FirstOrDefaultAsync(ct).ConfigureAwait(false);
		return found?.ToDomain();
	}
	/// <summary>One connection per channel, so the save is an upsert on the channel.</summary>
	public Task SaveConnectionAsync(ChannelConnection connection, CancellationToken ct = default)
	{
		var doc = ConnectionDocument.From(connection);
		return _connections.ReplaceOneAsync(c => c.ChannelId == doc.ChannelId, doc,
			new ReplaceOptions { IsUpsert = true }, ct);
	}
}
