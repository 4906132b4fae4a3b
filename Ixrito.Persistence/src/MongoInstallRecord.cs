/*
 * Stores per-module install markers in MongoDB: one root document per module, plus step documents
 * in the same collection. Each public method first resolves the module's database through the
 * injected resolver and opens its install collection. An empty database name makes reads return
 * null or an empty list and writes return false. Writes upsert by id, so repeating a write
 * replaces the stored row. Reads map the seededAt, version and wrote fields back into an
 * InstallMark.
 */
using MongoDB.Bson;
using MongoDB.Driver;
namespace Ixrito.Persistence;

using Ixrito.Application;
/// <summary>The install marker, kept in an <c>install</c> collection in the database each module resolves to.</summary>
/// <remarks>
/// A module with no resolved database keeps no marker: reads find none and writes report false.
/// </remarks>
public sealed class MongoInstallRecord : IInstallRecord
{
    public const string Collection = "install";
    private const string StepKind = "step";
    private readonly string _connectionString;

    /// <summary>
    /// Maps a module key to its database name; a null or empty result means the module keeps no
    /// marker.
    /// </summary>
    private readonly Func<string, string> _databaseFor;

    public MongoInstallRecord(string connectionString, Func<string, string>? databaseFor = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        _connectionString = connectionString;
        _databaseFor = databaseFor ?? DocumentDatabaseName.Resolve;
    }

    private IMongoCollection<BsonDocument>? For(string module)
    {
        var database = _databaseFor(module);
        // No collection comes back for an empty name, and each caller turns that into null, an
        // empty list or false.
        return string.IsNullOrEmpty(database) ? null : DocumentDatabase.Connect(_connectionString, database).GetCollection<BsonDocument>(Collection);
    }

    public async Task<InstallMark?> ReadAsync(string module, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(module);
        var collection = For(module);
        if (collection is null)
        {
            return null;
        }

        // The root's _id is the bare module key, so this lookup cannot match a step row, whose id
        // carries a slash and step name.
        var doc = await collection.Find(new BsonDocument("_id", module)).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (doc is null)
        {
            return null;
        }

        // A missing or non-document wrote field reads as an empty map, and each count is converted
        // to int.
        var wrote = doc.TryGetValue("wrote", out var w) && w.IsBsonDocument ? w.AsBsonDocument.ToDictionary(e => e.Name, e => e.Value.ToInt32(), StringComparer.Ordinal) : new Dictionary<string, int>();
        // seededAt comes back as UTC with zero offset, and a missing version reads as an empty
        // string.
        return new InstallMark(module, new DateTimeOffset(doc["seededAt"].ToUniversalTime(), TimeSpan.Zero), doc.GetValue("version", "").AsString, wrote);
    }

    /// <summary>
    /// A step row and the root marker share the install collection: the root's id is the bare module
    /// key, a step's is module-slash-name, so they never collide.
    /// </summary>
    public bool KeepsSteps => true;

    public async Task<IReadOnlyList<InstallMark>> ReadStepsAsync(string module, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(module);
        var collection = For(module);
        if (collection is null)
        {
            return [];
        }

        // Only step rows carry kind and module fields, so this filter leaves the root marker out.
        var filter = new BsonDocument { { "kind", StepKind }, { "module", module } };
        var rows = await collection.Find(filter).ToListAsync(ct).ConfigureAwait(false);
        var steps = new List<InstallMark>();
        // ToMark fills the shared fields, and the step name comes from the row's step field.
        steps.AddRange(rows.Select(d => ToMark(module, d) with { Step = d.GetValue(StepKind, "").AsString }));
        return steps.AsReadOnly();
    }

    public async Task<bool> WriteStepAsync(InstallMark mark, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mark);
        ArgumentException.ThrowIfNullOrWhiteSpace(mark.Step);
        var collection = For(mark.Module);
        if (collection is null)
        {
            return false;
        }

        // For example, module "geo" and step "tiles" give id "geo/tiles", distinct from the root
        // id "geo".
        var id = mark.Module + "/" + mark.Step;
        var doc = ToDocument(id, mark);
        doc["kind"] = StepKind;
        doc["module"] = mark.Module;
        doc[StepKind] = mark.Step;
        // The first write for a step inserts the row, and later writes replace the whole document.
        await collection.ReplaceOneAsync(new BsonDocument("_id", id), doc, new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
        return true;
    }

    private static InstallMark ToMark(string module, BsonDocument doc)
    {
        var wrote = doc.TryGetValue("wrote", out var w) && w.IsBsonDocument ? w.AsBsonDocument.ToDictionary(e => e.Name, e => e.Value.ToInt32(), StringComparer.Ordinal) : new Dictionary<string, int>();
        return new InstallMark(module, new DateTimeOffset(doc["seededAt"].ToUniversalTime(), TimeSpan.Zero), doc.GetValue("version", "").AsString, wrote);
    }

    /// <summary>
    /// Builds the field layout shared by root and step rows; WriteStepAsync adds kind, module and
    /// step on top.
    /// </summary>
    private static BsonDocument ToDocument(string id, InstallMark mark) => new BsonDocument
    {
        { "_id", id },
        { "seededAt", mark.SeededAt.UtcDateTime },
        { "version", mark.Version },
        { "wrote", new BsonDocument(mark.Wrote.Select(w => new BsonElement(w.Key, w.Value))) },
    };

    public async Task<bool> WriteAsync(InstallMark mark, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mark);
        var collection = For(mark.Module);
        if (collection is null)
        {
            return false;
        }

        // The root row has no kind field, which keeps it out of ReadStepsAsync's filter.
        var doc = new BsonDocument { { "_id", mark.Module }, { "seededAt", mark.SeededAt.UtcDateTime }, { "version", mark.Version }, { "wrote", new BsonDocument(mark.Wrote.Select(w => new BsonElement(w.Key, w.Value))) } };
        await collection.ReplaceOneAsync(new BsonDocument("_id", mark.Module), doc, new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
        return true;
    }
}
