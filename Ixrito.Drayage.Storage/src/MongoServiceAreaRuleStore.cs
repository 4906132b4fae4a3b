/*
 * Keeps service-area rules in MongoDB as one document per rule, keyed by the rule's id.
 * ServiceAreaRuleDocument maps between the domain rule and its stored shape, and
 * MongoServiceAreaRuleStore lists, upserts and deletes rules through that mapping. The collection
 * is opened lazily, so nothing connects until the first list, save or remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Mongo storage for service-area rules (<c>service_area_rule</c> collection): one document per rule.
/// This type maps rules to documents and back.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class ServiceAreaRuleDocument
{
	[BsonId]
	public string Id { get; set; } = "";

	[BsonElement("kind")]
	public string Kind { get; set; } = nameof(ServiceAreaRuleKind.Market);

	[BsonElement("key")]
	public string Key { get; set; } = "";

	[BsonElement("label")]
	public string Label { get; set; } = "";

	[BsonElement("miles")]
	[BsonIgnoreIfNull]
	public int? Miles { get; set; }

	[BsonElement("anchor")]
	[BsonIgnoreIfNull]
	public string? Anchor { get; set; }

	[BsonElement("anchor_kind")]
	[BsonIgnoreIfNull]
	public string? AnchorKind { get; set; }

	[BsonElement("added_by")]
	public string AddedBy { get; set; } = "";

	[BsonElement("added_at")]
	[BsonIgnoreIfNull]
	public DateTimeOffset? AddedAt { get; set; }

	/// <summary>
	/// A kind string that matches no ServiceAreaRuleKind name falls back to Market instead of
	/// throwing, so such a document still loads; null anchors come back as empty strings.
	/// </summary>
	public ServiceAreaRule ToDomain() => new(
		Enum.TryParse(Kind, out ServiceAreaRuleKind kind) ? kind : ServiceAreaRuleKind.Market,
		Key, Label, Miles, Anchor ?? "", AnchorKind ?? "", AddedAt, this.AddedBy);

	public static ServiceAreaRuleDocument From(ServiceAreaRule r) => new()
	{
		Id = r.Id,
		Kind = r.Kind.ToString(),
		Key = r.Key,
		Label = r.Label,
		Miles = r.Miles,
		Anchor = r.Anchor.Length == 0 ? null : r.Anchor,
		AnchorKind = r.AnchorKind.Length == 0 ? null : r.AnchorKind,
		AddedAt = r.AddedAt,
		AddedBy = r.AddedBy
	};
}

/// <summary>
/// <see cref="IServiceAreaRuleStore"/> over Mongo — the rules, stored in the drayage database.
/// </summary>
public sealed class MongoServiceAreaRuleStore : IServiceAreaRuleStore
{
	private readonly Lazy<IMongoCollection<ServiceAreaRuleDocument>> _collection;

	public MongoServiceAreaRuleStore(string connectionString, string? database = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
		// A null or empty database name falls back to the name resolved for drayage.
		var name = database is { Length: > 0 } ? database : DocumentDatabaseName.Resolve("drayage");
		_collection = new Lazy<IMongoCollection<ServiceAreaRuleDocument>>(() =>
			DocumentDatabase.Connect(connectionString, name)
				.GetCollection<ServiceAreaRuleDocument>("service_area_rule"));
	}

	private IMongoCollection<ServiceAreaRuleDocument> Rules => _collection.Value;

	public async Task<IReadOnlyList<ServiceAreaRule>> ListAsync(CancellationToken ct = default)
	{
		var rows = new List<ServiceAreaRule>();
		// Rules come back oldest first by added_at; in MongoDB's ordering, documents without that
		// field sort ahead of dated ones.
		var documents = await Rules.Find(Builders<ServiceAreaRuleDocument>.Filter.Empty)
			.SortBy(r => r.AddedAt).ToListAsync(ct).ConfigureAwait(false);
		rows.AddRange(documents.Select(r => r.ToDomain()));
		return rows;
	}

	public Task SaveAsync(ServiceAreaRule rule, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(rule);
		var document = ServiceAreaRuleDocument.From(rule);
		// Upserting on Id makes saving an existing rule replace its whole document and saving a
		// new id insert one.
		return Rules.ReplaceOneAsync(r => r.Id == document.Id, document,
			new ReplaceOptions { IsUpsert = true }, ct);
	}

	public Task RemoveAsync(string id, CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		// An id that matches no document deletes nothing and still completes normally.
		return Rules.DeleteOneAsync(r => r.Id == id, ct);
	}
}
