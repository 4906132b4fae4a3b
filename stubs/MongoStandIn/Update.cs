// A small stand-in for a MongoDB server for running and testing this project here, not MongoDB.
// Update side: replacement, update operators (with positional paths), upsert seeds.
using System.Globalization;
using MongoDB.Bson;

namespace MongoStandIn;

public static class Update
{
    public static bool IsOperatorUpdate(BsonValue update) =>
        update is BsonArray || update is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$');

    /// <summary>Applies an update (replacement, operators or pipeline) to a copy of the document and returns it.</summary>
    public static BsonDocument Apply(BsonDocument doc, BsonValue update, BsonDocument filter, BsonArray? arrayFilters, bool inserting)
    {
        BsonDocument result;
        if (update is BsonArray pipeline)
            result = Aggregate.Run([doc.DeepClone().AsBsonDocument], pipeline).FirstOrDefault() ?? new BsonDocument();
        else if (!IsOperatorUpdate(update))
        {
            var replacement = update.AsBsonDocument;
            result = new BsonDocument();
            if (doc.TryGetValue("_id", out var keptId)) result["_id"] = keptId;
            foreach (var e in replacement) result[e.Name] = e.Value.DeepClone();
        }
        else
        {
            result = doc.DeepClone().AsBsonDocument;
            var ctx = new Context(filter, arrayFilters) { Original = doc };
            foreach (var op in update.AsBsonDocument)
            {
                if (op.Name == "$setOnInsert" && !inserting) continue;
                if (op.Value is not BsonDocument fields) throw new MongoError(9, "FailedToParse", $"Modifiers operate on fields but we found type {op.Value.BsonType} instead");
                foreach (var f in fields) ApplyOne(result, op.Name, f.Name, f.Value, ctx);
            }
        }
        if (doc.TryGetValue("_id", out var id) && (!result.TryGetValue("_id", out var newId) || !Query.Same(id, newId)))
        {
            if (!result.Contains("_id") && !inserting) result.InsertAt(0, new BsonElement("_id", id));
            else if (!inserting) throw new MongoError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
        }
        if (result.TryGetValue("_id", out var first) && result.GetElement(0).Name != "_id")
        {
            result.Remove("_id");
            result.InsertAt(0, new BsonElement("_id", first));
        }
        return result;
    }

    /// <summary>The fields an upsert starts from: the filter's equality conditions, at their paths.</summary>
    public static BsonDocument Seed(BsonDocument filter)
    {
        var seed = new BsonDocument();
        AddEqualities(filter, seed);
        return seed;
    }

    private static void AddEqualities(BsonDocument filter, BsonDocument seed)
    {
        foreach (var e in filter)
        {
            if (e.Name == "$and") { foreach (var f in e.Value.AsBsonArray) AddEqualities(f.AsBsonDocument, seed); continue; }
            if (e.Name.StartsWith('$')) continue;
            if (e.Value is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$'))
            {
                if (d.TryGetValue("$eq", out var eq)) SetPath(seed, e.Name, eq.DeepClone());
                else if (d.TryGetValue("$in", out var inList) && inList is BsonArray { Count: 1 } one) SetPath(seed, e.Name, one[0].DeepClone());
                continue;
            }
            if (e.Value is BsonRegularExpression) continue;
            SetPath(seed, e.Name, e.Value.DeepClone());
        }
    }

    public static void SetPath(BsonDocument doc, string path, BsonValue value)
    {
        foreach (var (container, key) in Targets(doc, path, true, new Context(new BsonDocument(), null)))
            Put(container, key, value);
    }

    private sealed class Context(BsonDocument filter, BsonArray? arrayFilters)
    {
        public BsonDocument Filter { get; } = filter;
        public BsonArray? ArrayFilters { get; } = arrayFilters;
        public BsonDocument? Root { get; set; }
        /// <summary>The document as it was before the update: "$" positions are found in it.</summary>
        public BsonDocument? Original { get; init; }
        public string[]? Parts { get; set; }
    }

    private static List<(BsonValue Container, string Key)> Targets(BsonDocument doc, string path, bool create, Context ctx)
    {
        var parts = path.Split('.');
        ctx.Root = doc;
        ctx.Parts = parts;
        var found = new List<(BsonValue, string)>();
        Walk(doc, parts, 0, create, ctx, found);
        return found;
    }

    private static IEnumerable<string> Keys(BsonValue container, string[] parts, int i, Context ctx)
    {
        var part = parts[i];
        if (!part.StartsWith('$')) return [part];
        if (container is not BsonArray array)
            throw new MongoError(2, "BadValue", $"The positional operator did not find the match needed from the query.");
        if (part == "$") return [Position(ctx, parts, i).ToString(CultureInfo.InvariantCulture)];
        if (part == "$[]") return Enumerable.Range(0, array.Count).Select(n => n.ToString(CultureInfo.InvariantCulture)).ToList();
        if (part.StartsWith("$[") && part.EndsWith(']'))
        {
            var ident = part[2..^1];
            var filter = ctx.ArrayFilters?.Select(f => f.AsBsonDocument)
                .FirstOrDefault(f => f.Names.Any(n => n == ident || n.StartsWith(ident + ".", StringComparison.Ordinal)))
                ?? throw new MongoError(2, "BadValue", $"No array filter found for identifier '{ident}' in path '{string.Join('.', parts)}'");
            return Enumerable.Range(0, array.Count).Where(n => Query.Match(new BsonDocument(ident, array[n]), filter))
                .Select(n => n.ToString(CultureInfo.InvariantCulture)).ToList();
        }
        return [part];
    }

    /// <summary>The "$" position: the first element of the array that the query's conditions match on their own.</summary>
    private static int Position(Context ctx, string[] parts, int i)
    {
        var arrayPath = string.Join('.', parts.Take(i));
        var original = ctx.Original ?? ctx.Root!;
        var array = Query.Resolve(original, arrayPath).OfType<BsonArray>().FirstOrDefault();
        if (array is not null)
            for (int n = 0; n < array.Count; n++)
            {
                var probe = original.DeepClone().AsBsonDocument;
                foreach (var (c, k) in Targets(probe, arrayPath, false, new Context(new BsonDocument(), null)))
                    Put(c, k, new BsonArray { array[n] });
                if (Query.Match(probe, ctx.Filter)) return n;
            }
        throw new MongoError(2, "BadValue", "The positional operator did not find the match needed from the query.");
    }

    private static void Walk(BsonValue container, string[] parts, int i, bool create, Context ctx, List<(BsonValue, string)> found)
    {
        foreach (var key in Keys(container, parts, i, ctx))
        {
            if (i == parts.Length - 1) { found.Add((container, key)); continue; }
            var child = Get(container, key);
            if (child is null)
            {
                if (!create) continue;
                if (container is not BsonDocument && container is not BsonArray)
                    throw new MongoError(28, "PathNotViable", $"Cannot create field '{key}' in element");
                child = new BsonDocument();
                Put(container, key, child);
            }
            if (child is not BsonDocument && child is not BsonArray)
            {
                if (create) throw new MongoError(28, "PathNotViable", $"Cannot create field '{parts[i + 1]}' in element {{{key}: {child.ToJson()}}}");
                continue;
            }
            Walk(child, parts, i + 1, create, ctx, found);
        }
    }

    private static BsonValue? Get(BsonValue container, string key)
    {
        if (container is BsonDocument d) return d.TryGetValue(key, out var v) ? v : null;
        if (container is BsonArray a && int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return n < a.Count ? a[n] : null;
        return null;
    }

    private static void Put(BsonValue container, string key, BsonValue value)
    {
        if (container is BsonDocument d) { d[key] = value; return; }
        if (container is BsonArray a)
        {
            if (!int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                throw new MongoError(28, "PathNotViable", $"Cannot create field '{key}' in an array");
            while (a.Count <= n) a.Add(BsonNull.Value);
            a[n] = value;
            return;
        }
        throw new MongoError(28, "PathNotViable", $"Cannot create field '{key}'");
    }

    private static void ApplyOne(BsonDocument doc, string op, string path, BsonValue arg, Context ctx)
    {
        bool create = op is not ("$unset" or "$pull" or "$pullAll" or "$pop" or "$rename");
        foreach (var (container, key) in Targets(doc, path, create, ctx))
        {
            var current = Get(container, key);
            switch (op)
            {
                case "$set":
                case "$setOnInsert":
                    Put(container, key, arg.DeepClone());
                    break;
                case "$unset":
                    if (container is BsonDocument d) d.Remove(key);
                    else if (current is not null) Put(container, key, BsonNull.Value);
                    break;
                case "$inc":
                case "$mul":
                    if (!Query.IsNumber(arg)) throw new MongoError(14, "TypeMismatch", $"Cannot {op[1..]} with non-numeric argument: {{{path}: {arg.ToJson()}}}");
                    if (current is not null && !Query.IsNumber(current))
                        throw new MongoError(14, "TypeMismatch", $"Cannot apply {op} to a value of non-numeric type. {{_id: {doc.GetValue("_id", BsonNull.Value).ToJson()}}} has the field '{key}' of non-numeric type {current.BsonType}");
                    Put(container, key, Arith(current ?? new BsonInt32(0), arg, op == "$mul"));
                    break;
                case "$min":
                case "$max":
                    if (current is null || (op == "$min" ? Query.Compare(arg, current) < 0 : Query.Compare(arg, current) > 0))
                        Put(container, key, arg.DeepClone());
                    break;
                case "$currentDate":
                    Put(container, key, arg is BsonDocument t && t.GetValue("$type", "date").AsString == "timestamp"
                        ? new BsonTimestamp((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 1)
                        : new BsonDateTime(DateTime.UtcNow));
                    break;
                case "$push":
                case "$addToSet":
                {
                    var array = ArrayAt(current, container, key, path);
                    bool each = arg is BsonDocument spec && spec.Contains("$each");
                    var items = each ? arg["$each"].AsBsonArray.ToList() : [arg];
                    if (op == "$addToSet")
                    {
                        foreach (var item in items)
                            if (!array.Any(x => Query.Same(x, item))) array.Add(item.DeepClone());
                        break;
                    }
                    var specDoc = each ? arg.AsBsonDocument : new BsonDocument();
                    int at = specDoc.TryGetValue("$position", out var pos) ? pos.ToInt32() : array.Count;
                    if (at < 0) at = Math.Max(0, array.Count + at);
                    at = Math.Min(at, array.Count);
                    foreach (var item in items) array.Insert(at++, item.DeepClone());
                    if (specDoc.TryGetValue("$sort", out var sort))
                    {
                        var sorted = sort is BsonDocument sd
                            ? Query.Sort(array.Select(x => x.AsBsonDocument), sd).Cast<BsonValue>().ToList()
                            : array.OrderBy(x => x, Comparer<BsonValue>.Create(Query.Compare)).ToList();
                        if (sort.IsNumeric && sort.ToInt32() < 0) sorted.Reverse();
                        array.Clear(); array.AddRange(sorted);
                    }
                    if (specDoc.TryGetValue("$slice", out var slice))
                    {
                        int n = slice.ToInt32();
                        var kept = n >= 0 ? array.Take(n).ToList() : array.Skip(Math.Max(0, array.Count + n)).ToList();
                        array.Clear(); array.AddRange(kept);
                    }
                    break;
                }
                case "$pull":
                case "$pullAll":
                    if (current is null) break;
                    if (current is not BsonArray pulled) throw new MongoError(2, "BadValue", "Cannot apply $pull to a non-array value");
                    var keep = pulled.Where(x => op == "$pullAll" ? !arg.AsBsonArray.Any(y => Query.Same(x, y)) : !PullMatches(x, arg)).ToList();
                    pulled.Clear(); pulled.AddRange(keep);
                    break;
                case "$pop":
                    if (current is BsonArray popped && popped.Count > 0) popped.RemoveAt(arg.ToInt32() < 0 ? 0 : popped.Count - 1);
                    break;
                case "$rename":
                    if (current is null) break;
                    if (container is BsonDocument rd) rd.Remove(key);
                    SetPath(doc, arg.AsString, current);
                    break;
                default:
                    throw new MongoError(9, "FailedToParse", $"Unknown modifier: {op}. Expected a valid update modifier or pipeline-style update specified as an array");
            }
        }
    }

    private static BsonArray ArrayAt(BsonValue? current, BsonValue container, string key, string path)
    {
        if (current is BsonArray a) return a;
        if (current is not null)
            throw new MongoError(2, "BadValue", $"The field '{path}' must be an array but is of type {current.BsonType} in document");
        var made = new BsonArray();
        Put(container, key, made);
        return made;
    }

    private static bool PullMatches(BsonValue item, BsonValue cond)
    {
        if (cond is BsonDocument d && d.ElementCount > 0)
        {
            if (d.GetElement(0).Name.StartsWith('$') && d.GetElement(0).Name is not ("$and" or "$or" or "$nor"))
                return Query.MatchField(new BsonDocument("v", item), "v", d);
            return item is BsonDocument itemDoc && Query.Match(itemDoc, d);
        }
        if (cond is BsonRegularExpression re) return item.IsString && Query.ToRegex(re).IsMatch(item.AsString);
        return Query.Same(item, cond);
    }

    public static BsonValue Arith(BsonValue a, BsonValue b, bool multiply)
    {
        if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
            return new BsonDecimal128(multiply ? Query.ToDecimal(a) * Query.ToDecimal(b) : Query.ToDecimal(a) + Query.ToDecimal(b));
        if (a.BsonType == BsonType.Double || b.BsonType == BsonType.Double)
            return new BsonDouble(multiply ? a.ToDouble() * b.ToDouble() : a.ToDouble() + b.ToDouble());
        long x = a.ToInt64(), y = b.ToInt64();
        long r;
        try { r = checked(multiply ? x * y : x + y); }
        catch (OverflowException) { return new BsonDouble(multiply ? (double)x * y : (double)x + y); }
        if (a.BsonType == BsonType.Int64 || b.BsonType == BsonType.Int64 || r is > int.MaxValue or < int.MinValue) return new BsonInt64(r);
        return new BsonInt32((int)r);
    }
}
