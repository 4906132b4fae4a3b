/*
 * Keeps an append-only log of replies in the "replies" collection and reads back the newest ones,
 * either for one module or for all of them. Recording always inserts a new document, so the same
 * reply recorded twice is stored twice.
 */
using Ixrito.Communications.Application.Messages;
using MongoDB.Driver;
namespace Ixrito.Communications.Storage;
public sealed class MongoReplyStore : IReplyStore
{
	private readonly IMongoCollection<ReplyDocument> _replies;
	public MongoReplyStore(string connectionString, string? database = null)
		: this(new CommunicationsDatabase(connectionString, database)) { }
	public MongoReplyStore(CommunicationsDatabase database)
	{
		_replies = database.Db.GetCollection<ReplyDocument>("replies");
	}
	/// <summary>
	/// The two indexes match the two shapes of query in ListAsync: module plus newest-first for a
	/// filtered read, and newest-first alone for an unfiltered one.
	/// </summary>
	internal async Task EnsureIndexesAsync(CancellationToken ct = default)
	{
		await _replies.Indexes.CreateOneAsync(new CreateIndexModel<ReplyDocument>(
			Builders<ReplyDocument>.IndexKeys.Ascending(r => r.Module).Descending(r => r.At)),
			cancellationToken: ct).ConfigureAwait(false);
		await _replies.Indexes.CreateOneAsync(new CreateIndexModel<ReplyDocument>(
			Builders<ReplyDocument>.IndexKeys.Descending(r => r.At)),
			cancellationToken: ct).ConfigureAwait(false);
	}
	public Task RecordAsync(Reply reply, CancellationToken ct = default) =>
		_replies.InsertOneAsync(ReplyDocument.From(reply), cancellationToken: ct);
	public async Task<IReadOnlyList<Reply>> ListAsync(string? module = null, int take = 100, CancellationToken ct = default)
	{
		// A null module and an empty module both mean every module.
		var filter = string.IsNullOrEmpty(module)
			? Builders<ReplyDocument>.Filter.Empty
			: Builders<ReplyDocument>.Filter.Eq(r => r.Module, module);
		// The sort comes before Limit, so take=100 yields the latest 100 replies rather than any
		// 100; MongoDB treats a limit of 0 as no limit.
		var found = await _replies.Find(filter).SortByDescending(r => r.At)
			.Limit(take).ToListAsync(ct).ConfigureAwait(false);
		return found.Select(d => d.ToDomain()).ToList();
	}
}
