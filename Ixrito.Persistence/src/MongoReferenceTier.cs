using System.Diagnostics;
using MongoDB.Bson;
using MongoDB.Driver;
namespace Ixrito.Persistence;

using Ixrito.Application;
/// <summary>Copies the reference collections from a master database to a target database.</summary>
/// <remarks>
/// A copy stages into `<name>`__copying and renames over `<name>` once every document and index is
/// across, so a failure mid-copy leaves the previous copy serving and a resumed run drops the
/// staging collection rather than appending to it. Documents are copied as they are, `_id` included,
/// and every index but the default `_id` one travels with them.
/// </remarks>
public sealed class MongoReferenceTier(string connectionString) : IReferenceTier
{
    /// <summary>The collection-name prefixes the tier copies: geography and equipment.</summary>
    public static readonly string[] Prefixes = ["geography_", "equipment_"];

    /// <summary>Rows per insert — the copy's memory is this, not the dataset's.</summary>
    internal const int Batch = 2000;

    /// <summary>
    /// "geography_x" stages as "geography_x__copying". Copies rejects names with this suffix, so a
    /// leftover staging collection is never taken as a dataset.
    /// </summary>
    private const string Staging = "__copying";

    private string _connectionString = connectionString;

    /// <summary>Whether a collection belongs to the tier: named by a reference prefix, and not an in-flight staging copy.</summary>
    public static bool Copies(string collection) => Prefixes.Any(p => collection.StartsWith(p, StringComparison.Ordinal)) && !collection.EndsWith(Staging, StringComparison.Ordinal);

    public async Task<ReferenceCopyReport> CopyFromMasterAsync(string master, string target, IReadOnlyCollection<string>? collections = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(master);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        if (string.Equals(master, target, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"refusing to copy '{master}' onto itself: the copy replaces its target, and the master is never written");
        }

        var source = DocumentDatabase.Connect(_connectionString, master);
        var destination = DocumentDatabase.Connect(_connectionString, target);
        // An explicit list is used as given, in its own order. Otherwise the master's tier
        // collections are taken in ordinal order, so each run copies in the same sequence.
        var names = collections?.ToList() ?? (await (await source.ListCollectionNamesAsync(cancellationToken: ct).ConfigureAwait(false)).ToListAsync(ct).ConfigureAwait(false)).Where(Copies).Order(StringComparer.Ordinal).ToList();
        // This check covers explicit lists too. Any name outside the tier fails the whole call
        // before anything is written.
        var foreign = names.FirstOrDefault(n => !Copies(n));
        if (foreign is not null)
        {
            throw new ArgumentException($"'{foreign}' is not a reference dataset (geography_*, equipment_*); the environment owns it", nameof(collections));
        }

        var started = Stopwatch.StartNew();
        var copied = new Dictionary<string, long>(StringComparer.Ordinal);
        // Collections are copied one after another. A failure stops the loop with earlier
        // collections already replaced and later ones untouched.
        foreach (var name in names)
        {
            copied[name] = await CopyOneAsync(source, destination, name, ct).ConfigureAwait(false);
        }

        return new ReferenceCopyReport(master, target, copied, started.Elapsed);
    }

    /// <summary>Stages one collection in batches, indexes it, then replaces the live one.</summary>
    private static async Task<long> CopyOneAsync(IMongoDatabase source, IMongoDatabase destination, string name, CancellationToken ct)
    {
        var staging = name + Staging;
        // Dropping any staging left by an interrupted run keeps this copy from appending to a
        // partial one.
        await destination.DropCollectionAsync(staging, ct).ConfigureAwait(false);
        var into = destination.GetCollection<BsonDocument>(staging);
        var rows = 0L;
        var buffer = new List<BsonDocument>(Batch);
        using (var cursor = await source.GetCollection<BsonDocument>(name).FindAsync(FilterDefinition<BsonDocument>.Empty, new FindOptions<BsonDocument> { BatchSize = Batch }, ct).ConfigureAwait(false))
        {
            while (await cursor.MoveNextAsync(ct).ConfigureAwait(false))
            {
                foreach (var document in cursor.Current)
                {
                    buffer.Add(document);
                    // Flushes at Batch: 4500 documents go in as 2000 and 2000 during the loop,
                    // then 500 after it.
                    if (buffer.Count >= Batch)
                    {
                        rows += await FlushAsync(into, buffer, ct).ConfigureAwait(false);
                    }
                }
            }
        }

        // The final partial batch. Flushing an empty buffer is a no-op that returns 0.
        rows += await FlushAsync(into, buffer, ct).ConfigureAwait(false);
        // An empty copy still creates the staging collection, so the rename below has a source.
        if (rows == 0)
        {
            await destination.CreateCollectionAsync(staging, cancellationToken: ct).ConfigureAwait(false);
        }

        // Non-default indexes only: the _id index already exists on the staging collection.
        var indexes = (await (await source.GetCollection<BsonDocument>(name).Indexes.ListAsync(ct).ConfigureAwait(false)).ToListAsync(ct).ConfigureAwait(false)).Where(i => i.GetValue("name", "").AsString != "_id_").Select(IndexSpec).ToList();
        if (indexes.Count > 0)
        {
            // Indexes are built on the staging collection before the rename, so the live name
            // arrives already indexed.
            await destination.RunCommandAsync<BsonDocument>(new BsonDocument { { "createIndexes", staging }, { "indexes", new BsonArray(indexes) } }, cancellationToken: ct).ConfigureAwait(false);
        }

        // The rename is issued without dropping its target, so the live collection is dropped
        // first. Between these two calls the name does not exist.
        await destination.DropCollectionAsync(name, ct).ConfigureAwait(false);
        await destination.RenameCollectionAsync(staging, name, cancellationToken: ct).ConfigureAwait(false);
        return rows;
    }

    private static async Task<long> FlushAsync(IMongoCollection<BsonDocument> into, List<BsonDocument> buffer, CancellationToken ct)
    {
        if (buffer.Count == 0)
        {
            return 0;
        }

        // With an unordered insert the server carries on past a failing document, but the call
        // still throws if any document failed.
        await into.InsertManyAsync(buffer, new InsertManyOptions { IsOrdered = false }, ct).ConfigureAwait(false);
        var n = buffer.Count;
        // Cleared so the same buffer is reused for the next batch.
        buffer.Clear();
        return n;
    }

    /// <summary>A listed index as a createIndexes spec: a copy without its "v" and "ns" fields.</summary>
    internal static BsonDocument IndexSpec(BsonDocument listed)
    {
        var spec = listed.DeepClone().AsBsonDocument;
        // "ns" names the master's namespace, which would not match the staging collection the spec
        // is created on.
        spec.Remove("v");
        spec.Remove("ns");
        return spec;
    }
}
