// A small stand-in for a MongoDB server for running and testing this project here, not MongoDB.
// Storage: collections kept in memory, with their indexes, and written to the data folder
// (<dir>/<db>/<collection>.bson holds the documents one after another, <collection>.idx the index specs).
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

public sealed class Index
{
    public required BsonDocument Spec { get; init; }
    public string Name => Spec["name"].AsString;
    public BsonDocument Key => Spec["key"].AsBsonDocument;
    public bool Unique => Spec.GetValue("unique", false).ToBoolean();
    public bool Sparse => Spec.GetValue("sparse", false).ToBoolean();
    public BsonDocument? Partial => Spec.GetValue("partialFilterExpression", BsonNull.Value) as BsonDocument;
    public double? ExpireAfterSeconds => Spec.TryGetValue("expireAfterSeconds", out var v) && v.IsNumeric ? v.ToDouble() : null;

    /// <summary>For a unique index: the key of each indexed document.</summary>
    public Dictionary<string, BsonDocument> Entries { get; } = new();

    /// <summary>The keys a document files under: none when sparse or partial leaves it out; one per element of an array field.</summary>
    public List<string> KeysOf(BsonDocument doc)
    {
        var fields = Key.Names.ToList();
        var values = fields.Select(f => Query.Resolve(doc, f)).ToList();
        if (Sparse && values.All(v => v.Count == 0)) return [];
        if (Partial is { } partial && !Query.Match(doc, partial)) return [];
        var keys = new List<string> { "" };
        foreach (var found in values)
        {
            var options = found.Count == 0 ? [BsonNull.Value]
                : found.SelectMany(v => v is BsonArray { Count: > 0 } a ? a.ToList() : [v]).ToList();
            // With several array fields in a compound key, every combination of their elements
            // becomes a key here, whereas MongoDB refuses to index a document that has arrays in
            // more than one field of a compound index ("cannot index parallel arrays").
            keys = keys.SelectMany(k => options.Select(o => k + "|" + Query.Canon(o))).Distinct().ToList();
        }
        return keys;
    }
}

public sealed class Collection(Database db, string name)
{
    public Database Db { get; set; } = db;
    public string Name { get; set; } = name;
    public string Ns => Db.Name + "." + Name;
    public List<BsonDocument> Docs { get; } = [];
    public Dictionary<string, BsonDocument> ById { get; } = new();
    public List<Index> Indexes { get; } = [];
    public BsonDocument Options { get; set; } = new();

    private readonly List<BsonDocument> _appended = [];
    private bool _rewrite = true, _indexesChanged = true;

    public static BsonDocument IdIndexSpec => new() { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } };

    public Index? FindUniqueClash(BsonDocument doc, BsonDocument? except)
    {
        var id = Query.Canon(doc.GetValue("_id", BsonNull.Value));
        if (ById.TryGetValue(id, out var other) && !ReferenceEquals(other, except))
            return new Index { Spec = IdIndexSpec };
        foreach (var index in Indexes.Where(i => i.Unique))
            foreach (var key in index.KeysOf(doc))
                if (index.Entries.TryGetValue(key, out var holder) && !ReferenceEquals(holder, except)) return index;
        return null;
    }

    public static MongoError DuplicateKey(string ns, Index index, BsonDocument doc)
    {
        var keyValue = new BsonDocument(index.Key.Names.Select(f => new BsonElement(f, Query.Resolve(doc, f).FirstOrDefault() ?? BsonNull.Value)));
        return new MongoError(11000, "DuplicateKey",
            $"E11000 duplicate key error collection: {ns} index: {index.Name} dup key: {keyValue.ToJson()}")
        {
            Extra = new BsonDocument { { "keyPattern", index.Key.DeepClone() }, { "keyValue", keyValue } },
        };
    }

    public void Insert(BsonDocument doc)
    {
        if (FindUniqueClash(doc, null) is { } clash) throw DuplicateKey(Ns, clash, doc);
        Docs.Add(doc);
        AddKeys(doc);
        if (!_rewrite) _appended.Add(doc);
        Db.Store.Dirty(this);
    }

    public void Replace(BsonDocument old, BsonDocument updated)
    {
        if (FindUniqueClash(updated, old) is { } clash) throw DuplicateKey(Ns, clash, updated);
        RemoveKeys(old);
        int at = Docs.FindIndex(d => ReferenceEquals(d, old));
        Docs[at] = updated;
        AddKeys(updated);
        _rewrite = true;
        Db.Store.Dirty(this);
    }

    public void Delete(IReadOnlyCollection<BsonDocument> gone)
    {
        if (gone.Count == 0) return;
        var set = new HashSet<BsonDocument>(gone, ReferenceEqualityComparer.Instance);
        Docs.RemoveAll(set.Contains);
        foreach (var doc in gone) RemoveKeys(doc);
        _rewrite = true;
        Db.Store.Dirty(this);
    }

    private void AddKeys(BsonDocument doc)
    {
        ById[Query.Canon(doc.GetValue("_id", BsonNull.Value))] = doc;
        foreach (var index in Indexes.Where(i => i.Unique))
            foreach (var key in index.KeysOf(doc)) index.Entries[key] = doc;
    }

    private void RemoveKeys(BsonDocument doc)
    {
        ById.Remove(Query.Canon(doc.GetValue("_id", BsonNull.Value)));
        foreach (var index in Indexes.Where(i => i.Unique))
            foreach (var key in index.KeysOf(doc))
                if (index.Entries.TryGetValue(key, out var holder) && ReferenceEquals(holder, doc)) index.Entries.Remove(key);
    }

    /// <summary>Adds an index, filling its keys; a unique index over duplicate values is refused.</summary>
    public void AddIndex(Index index)
    {
        if (index.Unique)
            foreach (var doc in Docs)
                foreach (var key in index.KeysOf(doc))
                {
                    if (index.Entries.ContainsKey(key)) { index.Entries.Clear(); throw DuplicateKey(Ns, index, doc); }
                    index.Entries[key] = doc;
                }
        Indexes.Add(index);
        IndexesChanged();
    }

    public void IndexesChanged() { _indexesChanged = true; Db.Store.Dirty(this); }

    public void MarkRewrite() { _rewrite = true; _indexesChanged = true; Db.Store.Dirty(this); }

    // ---------- files ----------

    public string DataFile => Path.Combine(Db.Folder, Uri.EscapeDataString(Name) + ".bson");
    public string IndexFile => Path.Combine(Db.Folder, Uri.EscapeDataString(Name) + ".idx");

    public void Flush()
    {
        Directory.CreateDirectory(Db.Folder);
        if (_rewrite) WriteAll(DataFile, Docs);
        else if (_appended.Count > 0)
            using (var stream = new FileStream(DataFile, FileMode.Append, FileAccess.Write))
                foreach (var doc in _appended) stream.Write(doc.ToBson());
        if (_indexesChanged)
            WriteAll(IndexFile, new[] { new BsonDocument("options", Options) }.Concat(Indexes.Select(i => i.Spec)));
        _appended.Clear();
        _rewrite = _indexesChanged = false;
    }

    private static void WriteAll(string file, IEnumerable<BsonDocument> docs)
    {
        var temp = file + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
            foreach (var doc in docs) stream.Write(doc.ToBson());
        File.Move(temp, file, true);
    }

    public static IEnumerable<BsonDocument> ReadAll(string file)
    {
        if (!File.Exists(file)) yield break;
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read);
        var size = new byte[4];
        while (stream.Read(size, 0, 4) == 4)
        {
            int length = BitConverter.ToInt32(size);
            if (length < 5) yield break;
            var bytes = new byte[length];
            size.CopyTo(bytes, 0);
            // A write cut short leaves a partial last document: it is dropped.
            if (stream.ReadAtLeast(bytes.AsSpan(4), length - 4, false) < length - 4) yield break;
            yield return BsonSerializer.Deserialize<BsonDocument>(bytes);
        }
    }

    public void Load()
    {
        foreach (var spec in ReadAll(IndexFile))
        {
            if (spec.TryGetValue("options", out var options) && !spec.Contains("key")) { Options = options.AsBsonDocument; continue; }
            Indexes.Add(new Index { Spec = spec });
        }
        foreach (var doc in ReadAll(DataFile))
        {
            Docs.Add(doc);
            AddKeys(doc);
        }
        _rewrite = _indexesChanged = false;
    }

    public void DeleteFiles()
    {
        File.Delete(DataFile);
        File.Delete(IndexFile);
    }
}

public sealed class Database(Store store, string name)
{
    public Store Store { get; } = store;
    public string Name { get; } = name;
    public string Folder => Path.Combine(Store.DataDir, Uri.EscapeDataString(Name));
    public Dictionary<string, Collection> Collections { get; } = new(StringComparer.Ordinal);
}

public sealed class Store
{
    public string DataDir { get; }
    public Dictionary<string, Database> Databases { get; } = new(StringComparer.Ordinal);
    private readonly HashSet<Collection> _dirty = [];

    public Store(string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        foreach (var folder in Directory.GetDirectories(DataDir))
        {
            var db = Db(Uri.UnescapeDataString(Path.GetFileName(folder)));
            foreach (var file in Directory.GetFiles(folder))
            {
                var fileName = Path.GetFileName(file);
                string? name = fileName.EndsWith(".bson") ? fileName[..^5] : fileName.EndsWith(".idx") ? fileName[..^4] : null;
                if (name is null) continue;
                name = Uri.UnescapeDataString(name);
                if (db.Collections.ContainsKey(name)) continue;
                var collection = new Collection(db, name);
                collection.Load();
                db.Collections[name] = collection;
            }
        }
    }

    public Database Db(string name)
    {
        if (!Databases.TryGetValue(name, out var db)) Databases[name] = db = new Database(this, name);
        return db;
    }

    public Collection? Find(string db, string name) =>
        Databases.TryGetValue(db, out var d) && d.Collections.TryGetValue(name, out var c) ? c : null;

    public Collection GetOrCreate(string db, string name)
    {
        if (name.Length == 0 || name.Contains('$') || name.Contains('\0'))
            throw new MongoError(73, "InvalidNamespace", $"Invalid collection name: {name}");
        // The database name is taken unchecked here, whereas MongoDB refuses database names with
        // characters such as '/', '.', '$' or a space.
        var d = Db(db);
        if (!d.Collections.TryGetValue(name, out var c))
        {
            d.Collections[name] = c = new Collection(d, name);
            c.MarkRewrite();
        }
        return c;
    }

    public void Dirty(Collection c) => _dirty.Add(c);

    /// <summary>Writes what changed since the last flush; called after every command.</summary>
    public void Flush()
    {
        foreach (var c in _dirty)
            if (c.Db.Collections.TryGetValue(c.Name, out var live) && ReferenceEquals(live, c)) c.Flush();
        _dirty.Clear();
    }
}
