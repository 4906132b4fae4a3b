// A small stand-in for a MongoDB server for running and testing this project here, not MongoDB.
// The commands the driver sends: handshake, CRUD, cursors, aggregate, indexes and collection admin.
using MongoDB.Bson;

namespace MongoStandIn;

/// <summary>
/// Answers driver commands against an in-memory Store. Run logs around Execute, which runs each
/// command under the single _gate lock, turns a thrown error into an ok:0 reply and flushes the
/// store afterwards. Dispatch chooses the handler by the name of the command's first element.
/// Cursors are kept in _cursors between find or aggregate and the getMore or killCursors calls that
/// follow. Unlike a MongoDB server, no two commands here ever run at the same time.
/// </summary>
public sealed class Commands(Store store)
{
    private sealed class Cursor
    {
        public required string Ns { get; init; }
        public required List<BsonDocument> Docs { get; init; }
        public int Position { get; set; }
        public DateTime Used { get; set; } = DateTime.UtcNow;
    }

    private readonly object _gate = new();
    private readonly Dictionary<long, Cursor> _cursors = new();
    private readonly DateTime _started = DateTime.UtcNow;
    private const int BatchBytes = 8 * 1024 * 1024;

    /// <summary>With MONGO_STANDIN_LOG=1 each command and its answer are written to standard error.</summary>
    private static readonly bool Log = Environment.GetEnvironmentVariable("MONGO_STANDIN_LOG") == "1";

    public BsonDocument Run(BsonDocument command, string db, int connectionId)
    {
        var reply = Execute(command, db, connectionId);
        if (Log) Console.Error.WriteLine($"[{connectionId}] {db} {Shorten(command.ToJson())}\n    -> {Shorten(reply.ToJson())}");
        return reply;
    }

    private static string Shorten(string text) => text.Length > 2000 ? text[..2000] + "..." : text;

    private BsonDocument Execute(BsonDocument command, string db, int connectionId)
    {
        lock (_gate)
        {
            try
            {
                var reply = Dispatch(command, db, connectionId);
                if (!reply.Contains("ok")) reply["ok"] = 1.0;
                return reply;
            }
            catch (MongoError e)
            {
                var reply = new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code }, { "codeName", e.CodeName } };
                if (e.Extra is not null) reply.Merge(e.Extra);
                return reply;
            }
            catch (Exception e)
            {
                // A command this stand-in cannot read (a missing field, a value of the wrong type) is answered as a bad value.
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", $"{e.GetType().Name}: {e.Message}" }, { "code", 2 }, { "codeName", "BadValue" } };
            }
            finally
            {
                store.Flush();
            }
        }
    }

    public void Flush() { lock (_gate) store.Flush(); }

    private BsonDocument Dispatch(BsonDocument cmd, string db, int connectionId)
    {
        var name = cmd.GetElement(0).Name;
        var arg = cmd.GetElement(0).Value;
        switch (name)
        {
            case "hello":
            case "isMaster":
            case "ismaster":
                return new BsonDocument
                {
                    { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                    { "topologyVersion", new BsonDocument { { "processId", ProcessId }, { "counter", 0L } } },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                    { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
                    { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false },
                };
            case "ping":
            case "endSessions":
            case "refreshSessions":
            case "killSessions":
            // commitTransaction and abortTransaction only answer ok. Writes sent inside a
            // transaction are applied as they arrive, so an abort leaves them in place, unlike
            // MongoDB, which discards a transaction's writes on abort.
            case "commitTransaction":
            case "abortTransaction":
                return new BsonDocument();
            case "buildInfo":
            case "buildinfo":
                // The reported version is always 7.0.0 in this stub, where a MongoDB server
                // reports its own build.
                return new BsonDocument
                {
                    { "version", "7.0.0" }, { "gitVersion", "stand-in" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } },
                    { "bits", 64 }, { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "modules", new BsonArray() }, { "storageEngines", new BsonArray { "memory" } },
                };
            case "serverStatus":
                return new BsonDocument
                {
                    { "host", "127.0.0.1" }, { "version", "7.0.0" }, { "process", "mongod" },
                    { "uptime", (DateTime.UtcNow - _started).TotalSeconds }, { "localTime", DateTime.UtcNow },
                };
            case "hostInfo": return new BsonDocument("system", new BsonDocument { { "hostname", "127.0.0.1" }, { "currentTime", DateTime.UtcNow } });
            case "whatsmyuri": return new BsonDocument("you", "127.0.0.1");
            case "connectionStatus": return new BsonDocument("authInfo", new BsonDocument { { "authenticatedUsers", new BsonArray() }, { "authenticatedUserRoles", new BsonArray() } });
            // The argument and any named parameters are ignored, and only
            // featureCompatibilityVersion 7.0 is ever returned, while MongoDB returns the
            // parameters that were asked for.
            case "getParameter": return new BsonDocument("featureCompatibilityVersion", new BsonDocument("version", "7.0"));
            case "listDatabases": return ListDatabases(cmd);
            case "find": return Find(cmd, db, arg.AsString);
            case "getMore": return GetMore(cmd, arg.ToInt64());
            case "killCursors": return KillCursors(cmd);
            case "insert": return Insert(cmd, db, arg.AsString);
            case "update": return UpdateCommand(cmd, db, arg.AsString);
            case "delete": return Delete(cmd, db, arg.AsString);
            case "findAndModify":
            case "findandmodify": return FindAndModify(cmd, db, arg.AsString);
            case "count":
            {
                var docs = Matching(db, arg.AsString, cmd.GetValue("query", new BsonDocument()).AsBsonDocument);
                var n = docs.Skip(cmd.GetValue("skip", 0).ToInt32()).Count();
                var limit = Math.Abs(cmd.GetValue("limit", 0).ToInt32());
                return new BsonDocument("n", limit > 0 ? Math.Min(n, limit) : n);
            }
            case "distinct": return Distinct(cmd, db, arg.AsString);
            case "aggregate":
            {
                var source = arg.IsString ? Matching(db, arg.AsString, new BsonDocument()) : [];
                var docs = Aggregate.Run(source, cmd["pipeline"].AsBsonArray);
                var batch = cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", BsonNull.Value);
                return CursorReply(db + "." + (arg.IsString ? arg.AsString : "$cmd.aggregate"), docs, batch.IsNumeric ? batch.ToInt32() : 101, false);
            }
            case "create":
            {
                if (store.Find(db, arg.AsString) is not null)
                    throw new MongoError(48, "NamespaceExists", $"Collection {db}.{arg.AsString} already exists.");
                var c = store.GetOrCreate(db, arg.AsString);
                c.Options = new BsonDocument(cmd.Where(e => e.Name is not ("create" or "$db" or "lsid" or "$clusterTime" or "writeConcern" or "$readPreference")));
                c.IndexesChanged();
                return new BsonDocument();
            }
            case "drop":
            {
                var c = store.Find(db, arg.AsString);
                if (c is null) return new BsonDocument("ns", db + "." + arg.AsString);
                Drop(c);
                return new BsonDocument { { "nIndexesWas", c.Indexes.Count + 1 }, { "ns", c.Ns } };
            }
            case "dropDatabase":
            {
                if (store.Databases.TryGetValue(db, out var d))
                {
                    foreach (var c in d.Collections.Values.ToList()) Drop(c);
                    store.Databases.Remove(db);
                    if (Directory.Exists(d.Folder)) Directory.Delete(d.Folder, true);
                }
                return new BsonDocument("dropped", db);
            }
            case "renameCollection": return Rename(cmd);
            case "listCollections": return ListCollections(cmd, db);
            case "createIndexes": return CreateIndexes(cmd, db, arg.AsString);
            case "listIndexes":
            {
                var c = store.Find(db, arg.AsString) ?? throw new MongoError(26, "NamespaceNotFound", $"ns does not exist: {db}.{arg.AsString}");
                var specs = new List<BsonDocument> { Collection.IdIndexSpec };
                specs.AddRange(c.Indexes.Select(i => i.Spec.DeepClone().AsBsonDocument));
                return CursorReply(c.Ns, specs, 101, false);
            }
            case "dropIndexes":
            case "deleteIndexes": return DropIndexes(cmd, db, arg.AsString);
            case "collMod": return CollMod(cmd, db, arg.AsString);
            default:
                throw new MongoError(59, "CommandNotFound", $"no such command: '{name}'");
        }
    }

    private static readonly ObjectId ProcessId = ObjectId.GenerateNewId();

    // ---------- reading ----------

    private List<BsonDocument> Matching(string db, string collection, BsonDocument filter)
    {
        var c = store.Find(db, collection);
        if (c is null) return [];
        // {_id: value} is looked up directly.
        if (filter.ElementCount == 1 && filter.GetElement(0).Name == "_id" && filter[0] is not BsonDocument and not BsonRegularExpression and not BsonArray)
            return c.ById.TryGetValue(Query.Canon(filter[0]), out var one) ? [one] : [];
        return c.Docs.Where(d => Query.Match(d, filter)).ToList();
    }

    private BsonDocument Find(BsonDocument cmd, string db, string collection)
    {
        var docs = Matching(db, collection, cmd.GetValue("filter", new BsonDocument()).AsBsonDocument);
        if (cmd.GetValue("sort", BsonNull.Value) is BsonDocument sort) docs = Query.Sort(docs, sort);
        int skip = (int)cmd.GetValue("skip", 0).ToInt64();
        long limit = cmd.GetValue("limit", 0).ToInt64();
        bool single = cmd.GetValue("singleBatch", false).ToBoolean() || limit < 0;
        IEnumerable<BsonDocument> result = docs.Skip(skip);
        if (limit != 0) result = result.Take((int)Math.Min(int.MaxValue, Math.Abs(limit)));
        if (cmd.GetValue("projection", BsonNull.Value) is BsonDocument projection && projection.ElementCount > 0)
            result = result.Select(d => Query.Project(d, projection));
        var batch = cmd.GetValue("batchSize", BsonNull.Value);
        return CursorReply(db + "." + collection, result.ToList(), batch.IsNumeric ? batch.ToInt32() : 101, single);
    }

    private BsonDocument CursorReply(string ns, List<BsonDocument> docs, int batchSize, bool single)
    {
        var cursor = new Cursor { Ns = ns, Docs = docs };
        var batch = NextBatch(cursor, batchSize);
        long id = 0;
        if (!single && cursor.Position < docs.Count)
        {
            do id = Random.Shared.NextInt64(1, long.MaxValue); while (_cursors.ContainsKey(id));
            _cursors[id] = cursor;
        }
        ForgetIdleCursors();
        return new BsonDocument("cursor", new BsonDocument { { "firstBatch", batch }, { "id", id }, { "ns", ns } });
    }

    private static BsonArray NextBatch(Cursor cursor, int batchSize)
    {
        var batch = new BsonArray();
        int bytes = 0;
        int most = batchSize <= 0 ? int.MaxValue : batchSize;
        while (cursor.Position < cursor.Docs.Count && batch.Count < most)
        {
            var doc = cursor.Docs[cursor.Position];
            int size = doc.ToBson().Length;
            if (batch.Count > 0 && bytes + size > BatchBytes) break;
            bytes += size;
            batch.Add(doc);
            cursor.Position++;
        }
        cursor.Used = DateTime.UtcNow;
        return batch;
    }

    private void ForgetIdleCursors()
    {
        // An idle cursor is dropped after ten minutes even when the find asked for
        // noCursorTimeout, an option this stub never reads, unlike MongoDB, which keeps such
        // cursors until they are exhausted or killed.
        foreach (var (id, c) in _cursors.Where(kv => DateTime.UtcNow - kv.Value.Used > TimeSpan.FromMinutes(10)).ToList())
            _cursors.Remove(id);
    }

    private BsonDocument GetMore(BsonDocument cmd, long id)
    {
        if (!_cursors.TryGetValue(id, out var cursor))
            throw new MongoError(43, "CursorNotFound", $"cursor id {id} not found");
        var batch = NextBatch(cursor, cmd.GetValue("batchSize", 0).ToInt32());
        if (cursor.Position >= cursor.Docs.Count) { _cursors.Remove(id); id = 0; }
        return new BsonDocument("cursor", new BsonDocument { { "nextBatch", batch }, { "id", id }, { "ns", cursor.Ns } });
    }

    private BsonDocument KillCursors(BsonDocument cmd)
    {
        var killed = new BsonArray();
        var missing = new BsonArray();
        foreach (var id in cmd["cursors"].AsBsonArray)
            (_cursors.Remove(id.ToInt64()) ? killed : missing).Add(id);
        return new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", missing }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() } };
    }

    private BsonDocument Distinct(BsonDocument cmd, string db, string collection)
    {
        var key = cmd["key"].AsString;
        var values = new List<BsonValue>();
        var seen = new HashSet<string>();
        foreach (var doc in Matching(db, collection, cmd.GetValue("query", new BsonDocument()).AsBsonDocument))
            foreach (var v in Query.Resolve(doc, key))
                foreach (var item in v is BsonArray a ? a.ToList() : [v])
                    if (seen.Add(Query.Canon(item))) values.Add(item);
        values.Sort(Query.Compare);
        return new BsonDocument("values", new BsonArray(values));
    }

    private BsonDocument ListDatabases(BsonDocument cmd)
    {
        var list = new BsonArray();
        foreach (var d in store.Databases.Values.Where(d => d.Collections.Count > 0).OrderBy(d => d.Name, StringComparer.Ordinal))
        {
            // sizeOnDisk here is the sum of the documents' BSON lengths, not the size of storage
            // files as MongoDB reports it, so an emptied database still listed shows 0.
            long size = d.Collections.Values.Sum(c => c.Docs.Sum(x => (long)x.ToBson().Length));
            var entry = new BsonDocument { { "name", d.Name }, { "sizeOnDisk", size }, { "empty", size == 0 } };
            if (cmd.GetValue("filter", BsonNull.Value) is BsonDocument f && !Query.Match(entry, f)) continue;
            list.Add(cmd.GetValue("nameOnly", false).ToBoolean() ? new BsonDocument("name", d.Name) : entry);
        }
        return new BsonDocument { { "databases", list }, { "totalSize", list.Sum(e => e.AsBsonDocument.GetValue("sizeOnDisk", 0L).ToInt64()) } };
    }

    private BsonDocument ListCollections(BsonDocument cmd, string db)
    {
        var items = new List<BsonDocument>();
        bool nameOnly = cmd.GetValue("nameOnly", false).ToBoolean();
        if (store.Databases.TryGetValue(db, out var d))
            foreach (var c in d.Collections.Values.OrderBy(c => c.Name, StringComparer.Ordinal))
            {
                var info = new BsonDocument
                {
                    { "name", c.Name }, { "type", "collection" }, { "options", c.Options.DeepClone() },
                    { "info", new BsonDocument("readOnly", false) }, { "idIndex", Collection.IdIndexSpec },
                };
                if (cmd.GetValue("filter", BsonNull.Value) is BsonDocument f && !Query.Match(info, f)) continue;
                items.Add(nameOnly ? new BsonDocument { { "name", c.Name }, { "type", "collection" } } : info);
            }
        return CursorReply(db + ".$cmd.listCollections", items, 101, false);
    }

    // ---------- writing ----------

    private static BsonDocument WriteError(int index, MongoError e)
    {
        var error = new BsonDocument { { "index", index }, { "code", e.Code }, { "errmsg", e.Message } };
        if (e.Extra is not null) error.Merge(e.Extra);
        return error;
    }

    private static BsonDocument WithId(BsonDocument doc)
    {
        if (doc.TryGetValue("_id", out var id))
        {
            if (id is BsonArray) throw new MongoError(2, "BadValue", "can't use an array for _id");
            if (doc.GetElement(0).Name != "_id") { doc.Remove("_id"); doc.InsertAt(0, new BsonElement("_id", id)); }
            return doc;
        }
        doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
        return doc;
    }

    private BsonDocument Insert(BsonDocument cmd, string db, string collection)
    {
        var c = store.GetOrCreate(db, collection);
        bool ordered = cmd.GetValue("ordered", true).ToBoolean();
        var errors = new BsonArray();
        int n = 0, i = 0;
        foreach (var doc in cmd["documents"].AsBsonArray)
        {
            try { c.Insert(WithId(doc.AsBsonDocument)); n++; }
            catch (MongoError e) { errors.Add(WriteError(i, e)); if (ordered) break; }
            i++;
        }
        var reply = new BsonDocument("n", n);
        if (errors.Count > 0) reply["writeErrors"] = errors;
        return reply;
    }

    private BsonDocument UpdateCommand(BsonDocument cmd, string db, string collection)
    {
        bool ordered = cmd.GetValue("ordered", true).ToBoolean();
        var errors = new BsonArray();
        var upserted = new BsonArray();
        int n = 0, modified = 0, i = 0;
        foreach (var statement in cmd["updates"].AsBsonArray.Select(s => s.AsBsonDocument))
        {
            try
            {
                var filter = statement.GetValue("q", new BsonDocument()).AsBsonDocument;
                var update = statement["u"];
                bool multi = statement.GetValue("multi", false).ToBoolean();
                if (multi && !Update.IsOperatorUpdate(update))
                    throw new MongoError(9, "FailedToParse", "multi update is not supported for replacement-style update");
                var arrayFilters = statement.GetValue("arrayFilters", BsonNull.Value) as BsonArray;
                var docs = Matching(db, collection, filter);
                if (!multi && docs.Count > 1) docs = docs.Take(1).ToList();
                var c = store.Find(db, collection);
                foreach (var doc in docs)
                {
                    n++;
                    var changed = Update.Apply(doc, update, filter, arrayFilters, false);
                    if (changed.Equals(doc)) continue;
                    c!.Replace(doc, changed);
                    modified++;
                }
                if (docs.Count == 0 && statement.GetValue("upsert", false).ToBoolean())
                {
                    var created = WithId(Update.Apply(Update.Seed(filter), update, filter, arrayFilters, true));
                    store.GetOrCreate(db, collection).Insert(created);
                    upserted.Add(new BsonDocument { { "index", i }, { "_id", created["_id"] } });
                    n++;
                }
            }
            catch (MongoError e) { errors.Add(WriteError(i, e)); if (ordered) break; }
            i++;
        }
        var reply = new BsonDocument { { "n", n }, { "nModified", modified } };
        if (upserted.Count > 0) reply["upserted"] = upserted;
        if (errors.Count > 0) reply["writeErrors"] = errors;
        return reply;
    }

    private BsonDocument Delete(BsonDocument cmd, string db, string collection)
    {
        int n = 0;
        var c = store.Find(db, collection);
        foreach (var statement in cmd["deletes"].AsBsonArray.Select(s => s.AsBsonDocument))
        {
            if (c is null) break;
            var docs = Matching(db, collection, statement.GetValue("q", new BsonDocument()).AsBsonDocument);
            if (statement.GetValue("limit", 0).ToInt32() == 1 && docs.Count > 1) docs = docs.Take(1).ToList();
            c.Delete(docs);
            n += docs.Count;
        }
        return new BsonDocument("n", n);
    }

    private BsonDocument FindAndModify(BsonDocument cmd, string db, string collection)
    {
        var filter = cmd.GetValue("query", new BsonDocument()).AsBsonDocument;
        var docs = Matching(db, collection, filter);
        if (cmd.GetValue("sort", BsonNull.Value) is BsonDocument sort) docs = Query.Sort(docs, sort);
        var doc = docs.FirstOrDefault();
        bool returnNew = cmd.GetValue("new", false).ToBoolean();
        var arrayFilters = cmd.GetValue("arrayFilters", BsonNull.Value) as BsonArray;
        var fields = cmd.GetValue("fields", BsonNull.Value) as BsonDocument;
        BsonValue Shown(BsonDocument? d) => d is null ? BsonNull.Value : fields is { ElementCount: > 0 } ? Query.Project(d, fields) : d;

        if (cmd.GetValue("remove", false).ToBoolean())
        {
            if (doc is not null) store.Find(db, collection)!.Delete([doc]);
            return new BsonDocument { { "lastErrorObject", new BsonDocument("n", doc is null ? 0 : 1) }, { "value", Shown(doc) } };
        }
        var update = cmd.GetValue("update", BsonNull.Value);
        if (update.IsBsonNull) throw new MongoError(9, "FailedToParse", "Either an update or remove=true must be specified");
        if (doc is not null)
        {
            var changed = Update.Apply(doc, update, filter, arrayFilters, false);
            if (!changed.Equals(doc)) store.Find(db, collection)!.Replace(doc, changed);
            return new BsonDocument
            {
                { "lastErrorObject", new BsonDocument { { "n", 1 }, { "updatedExisting", true } } },
                { "value", Shown(returnNew ? changed : doc) },
            };
        }
        if (!cmd.GetValue("upsert", false).ToBoolean())
            return new BsonDocument { { "lastErrorObject", new BsonDocument { { "n", 0 }, { "updatedExisting", false } } }, { "value", BsonNull.Value } };
        var created = WithId(Update.Apply(Update.Seed(filter), update, filter, arrayFilters, true));
        store.GetOrCreate(db, collection).Insert(created);
        return new BsonDocument
        {
            { "lastErrorObject", new BsonDocument { { "n", 1 }, { "updatedExisting", false }, { "upserted", created["_id"] } } },
            { "value", returnNew ? Shown(created) : BsonNull.Value },
        };
    }

    // ---------- collections and indexes ----------

    private void Drop(Collection c)
    {
        c.Db.Collections.Remove(c.Name);
        c.DeleteFiles();
    }

    private BsonDocument Rename(BsonDocument cmd)
    {
        var from = cmd["renameCollection"].AsString;
        var to = cmd["to"].AsString;
        var (fromDb, fromName) = SplitNs(from);
        var (toDb, toName) = SplitNs(to);
        var c = store.Find(fromDb, fromName) ?? throw new MongoError(26, "NamespaceNotFound", $"Source collection {from} does not exist");
        if (store.Find(toDb, toName) is { } existing)
        {
            if (!cmd.GetValue("dropTarget", false).ToBoolean()) throw new MongoError(48, "NamespaceExists", "target namespace exists");
            Drop(existing);
        }
        Drop(c);
        var target = store.Db(toDb);
        c.Name = toName;
        c.Db = target;
        target.Collections[toName] = c;
        c.MarkRewrite();
        return new BsonDocument();
    }

    private static (string, string) SplitNs(string ns)
    {
        int dot = ns.IndexOf('.');
        if (dot <= 0) throw new MongoError(73, "InvalidNamespace", $"Invalid namespace specified '{ns}'");
        return (ns[..dot], ns[(dot + 1)..]);
    }

    private static string Options(BsonDocument spec) => Query.Canon(new BsonDocument
    {
        { "unique", spec.GetValue("unique", false).ToBoolean() },
        { "sparse", spec.GetValue("sparse", false).ToBoolean() },
        { "ttl", spec.GetValue("expireAfterSeconds", BsonNull.Value) },
        { "partial", spec.GetValue("partialFilterExpression", BsonNull.Value) },
    });

    private BsonDocument CreateIndexes(BsonDocument cmd, string db, string collection)
    {
        bool existed = store.Find(db, collection) is not null;
        var c = store.GetOrCreate(db, collection);
        int before = c.Indexes.Count + 1;
        foreach (var specValue in cmd["indexes"].AsBsonArray)
        {
            var given = specValue.AsBsonDocument;
            var key = given["key"].AsBsonDocument;
            if (key.ElementCount == 0) throw new MongoError(67, "CannotCreateIndex", "Index keys cannot be empty.");
            var name = given.GetValue("name", BsonNull.Value) is BsonString s ? s.AsString
                : string.Join("_", key.Select(e => e.Name + "_" + e.Value.ToString()));
            var spec = new BsonDocument { { "v", 2 }, { "key", key }, { "name", name } };
            foreach (var e in given)
                if (e.Name is not ("v" or "key" or "name" or "ns" or "background")) spec[e.Name] = e.Value;
            if (name == "_id_" || Query.Canon(key) == Query.Canon(new BsonDocument("_id", 1))) continue;
            if (c.Indexes.FirstOrDefault(i => i.Name == name) is { } sameName)
            {
                if (Query.Canon(sameName.Key) != Query.Canon(key))
                    throw new MongoError(86, "IndexKeySpecsConflict", $"An existing index has the same name as the requested index but different key. Requested index: {spec.ToJson()}, existing index: {sameName.Spec.ToJson()}");
                if (Options(sameName.Spec) != Options(spec))
                    throw new MongoError(85, "IndexOptionsConflict", $"An existing index has the same name as the requested index but different options. Requested index: {spec.ToJson()}, existing index: {sameName.Spec.ToJson()}");
                continue;
            }
            if (c.Indexes.FirstOrDefault(i => Query.Canon(i.Key) == Query.Canon(key)) is { } sameKey)
                throw new MongoError(85, "IndexOptionsConflict", $"Index already exists with a different name: {sameKey.Name}");
            c.AddIndex(new Index { Spec = spec });
        }
        var reply = new BsonDocument { { "numIndexesBefore", before }, { "numIndexesAfter", c.Indexes.Count + 1 }, { "createdCollectionAutomatically", !existed } };
        if (before == c.Indexes.Count + 1) reply["note"] = "all indexes already exist";
        return reply;
    }

    private BsonDocument DropIndexes(BsonDocument cmd, string db, string collection)
    {
        var c = store.Find(db, collection) ?? throw new MongoError(26, "NamespaceNotFound", $"ns not found {db}.{collection}");
        int was = c.Indexes.Count + 1;
        var which = cmd["index"];
        List<Index> gone;
        if (which.IsString && which.AsString == "*") gone = c.Indexes.ToList();
        else
        {
            var names = which is BsonArray a ? a.Select(x => x.AsString).ToList() : which.IsString ? [which.AsString] : null;
            if (names?.Contains("_id_") == true || which is BsonDocument k && Query.Canon(k) == Query.Canon(new BsonDocument("_id", 1)))
                throw new MongoError(72, "InvalidOptions", "cannot drop _id index");
            gone = names is not null
                ? names.Select(n => c.Indexes.FirstOrDefault(i => i.Name == n) ?? throw new MongoError(27, "IndexNotFound", $"index not found with name [{n}]")).ToList()
                : [c.Indexes.FirstOrDefault(i => Query.Canon(i.Key) == Query.Canon(which)) ?? throw new MongoError(27, "IndexNotFound", $"can't find index with key: {which.ToJson()}")];
        }
        foreach (var index in gone) c.Indexes.Remove(index);
        c.IndexesChanged();
        return new BsonDocument("nIndexesWas", was);
    }

    private BsonDocument CollMod(BsonDocument cmd, string db, string collection)
    {
        var c = store.Find(db, collection) ?? throw new MongoError(26, "NamespaceNotFound", $"ns does not exist: {db}.{collection}");
        var reply = new BsonDocument();
        // Only index changes (expireAfterSeconds and hidden) are applied. Any other collMod
        // option, such as a validator, is accepted with ok and ignored in this stub, while MongoDB
        // changes the collection accordingly.
        if (cmd.GetValue("index", BsonNull.Value) is BsonDocument change)
        {
            var index = change.TryGetValue("name", out var n) ? c.Indexes.FirstOrDefault(i => i.Name == n.AsString)
                : c.Indexes.FirstOrDefault(i => Query.Canon(i.Key) == Query.Canon(change.GetValue("keyPattern", BsonNull.Value)));
            if (index is null) throw new MongoError(27, "IndexNotFound", $"cannot find index {change.ToJson()} for ns {c.Ns}");
            if (change.TryGetValue("expireAfterSeconds", out var ttl))
            {
                reply["expireAfterSeconds_old"] = index.Spec.GetValue("expireAfterSeconds", BsonNull.Value);
                index.Spec["expireAfterSeconds"] = ttl;
                reply["expireAfterSeconds_new"] = ttl;
            }
            if (change.TryGetValue("hidden", out var hidden)) index.Spec["hidden"] = hidden;
            c.IndexesChanged();
        }
        return reply;
    }

    /// <summary>Deletes documents whose TTL-indexed date is older than the index's expireAfterSeconds (once a minute, as the server does).</summary>
    public void ExpireTtl()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            foreach (var c in store.Databases.Values.SelectMany(d => d.Collections.Values).ToList())
                foreach (var index in c.Indexes.Where(i => i.ExpireAfterSeconds is not null && i.Key.ElementCount == 1).ToList())
                {
                    var cutoff = now.AddSeconds(-index.ExpireAfterSeconds!.Value);
                    var field = index.Key.GetElement(0).Name;
                    var expired = c.Docs.Where(d => Query.Resolve(d, field)
                        .SelectMany(v => v is BsonArray a ? a.ToList() : [v])
                        .Any(v => v.IsValidDateTime && v.ToUniversalTime() < cutoff)).ToList();
                    c.Delete(expired);
                }
            store.Flush();
        }
    }
}
