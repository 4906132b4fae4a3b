// A small stand-in for a MongoDB server for running and testing this project here, not MongoDB.
// Aggregation: the pipeline stages and expression operators that the project's code and the driver's LINQ produce.
using System.Runtime.CompilerServices;
using MongoDB.Bson;

namespace MongoStandIn;

public static class Aggregate
{
    /// <summary>The score a $search stage gave each document, read back by {$meta: "searchScore"}.</summary>
    internal static readonly ConditionalWeakTable<BsonDocument, BsonValue> Scores = new();

    public static List<BsonDocument> Run(List<BsonDocument> docs, BsonArray pipeline)
    {
        foreach (var stageValue in pipeline)
        {
            var stage = stageValue.AsBsonDocument;
            if (stage.ElementCount != 1) throw new MongoError(40323, "Location40323", "A pipeline stage specification object must contain exactly one field.");
            var (name, arg) = (stage.GetElement(0).Name, stage.GetElement(0).Value);
            // Stages not in this list, such as $lookup or $facet, which MongoDB has, end in the
            // unrecognized-stage error.
            docs = name switch
            {
                "$match" => docs.Where(d => Query.Match(d, arg.AsBsonDocument)).ToList(),
                "$sort" => Query.Sort(docs, arg.AsBsonDocument),
                "$skip" => docs.Skip((int)Math.Min(int.MaxValue, arg.ToInt64())).ToList(),
                "$limit" => docs.Take((int)Math.Min(int.MaxValue, arg.ToInt64())).ToList(),
                "$project" => docs.Select(d => Query.Project(d, arg.AsBsonDocument)).ToList(),
                "$addFields" or "$set" => docs.Select(d => AddFields(d, arg.AsBsonDocument)).ToList(),
                "$unset" => docs.Select(d => Query.Project(d, new BsonDocument((arg is BsonArray a ? a.ToList() : [arg]).Select(f => new BsonElement(f.AsString, 0))))).ToList(),
                "$group" => Group(docs, arg.AsBsonDocument),
                "$count" => docs.Count == 0 ? [] : [new BsonDocument(arg.AsString, docs.Count)],
                "$unwind" => Unwind(docs, arg),
                "$replaceRoot" => docs.Select(d => NewRoot(d, arg["newRoot"])).ToList(),
                "$replaceWith" => docs.Select(d => NewRoot(d, arg)).ToList(),
                "$search" => Search(docs, arg.AsBsonDocument),
                _ => throw new MongoError(40324, "Location40324", $"Unrecognized pipeline stage name: '{name}'"),
            };
        }
        return docs;
    }

    private static BsonDocument AddFields(BsonDocument d, BsonDocument spec)
    {
        var copy = d.DeepClone().AsBsonDocument;
        foreach (var e in spec)
        {
            var v = Expr.Eval(e.Value, d);
            if (v is null) copy.Remove(e.Name); else Update.SetPath(copy, e.Name, v);
        }
        return copy;
    }

    private static BsonDocument NewRoot(BsonDocument d, BsonValue expr) =>
        Expr.Eval(expr, d) is BsonDocument root ? root
        : throw new MongoError(40228, "Location40228", "'newRoot' expression must evaluate to an object");

    private static List<BsonDocument> Unwind(List<BsonDocument> docs, BsonValue arg)
    {
        var spec = arg is BsonDocument d ? d : new BsonDocument("path", arg);
        var path = spec["path"].AsString.TrimStart('$');
        bool keepEmpty = spec.GetValue("preserveNullAndEmptyArrays", false).ToBoolean();
        string? indexField = spec.GetValue("includeArrayIndex", BsonNull.Value) is BsonString s ? s.AsString : null;
        var result = new List<BsonDocument>();
        foreach (var doc in docs)
        {
            var value = Expr.Eval("$" + path, doc);
            if (value is BsonArray array && array.Count > 0)
            {
                for (int i = 0; i < array.Count; i++)
                {
                    var copy = doc.DeepClone().AsBsonDocument;
                    Update.SetPath(copy, path, array[i]);
                    if (indexField is not null) copy[indexField] = (long)i;
                    result.Add(copy);
                }
            }
            else if (value is not null && value is not BsonArray && !value.IsBsonNull)
            {
                var copy = doc.DeepClone().AsBsonDocument;
                if (indexField is not null) copy[indexField] = BsonNull.Value;
                result.Add(copy);
            }
            else if (keepEmpty)
            {
                var copy = doc.DeepClone().AsBsonDocument;
                if (value is BsonArray) copy.Remove(path);
                if (indexField is not null) copy[indexField] = BsonNull.Value;
                result.Add(copy);
            }
        }
        return result;
    }

    private static List<BsonDocument> Group(List<BsonDocument> docs, BsonDocument spec)
    {
        var groups = new Dictionary<string, (BsonValue Id, List<BsonDocument> Rows)>();
        var order = new List<string>();
        foreach (var doc in docs)
        {
            var id = Expr.Eval(spec["_id"], doc) ?? BsonNull.Value;
            var key = Query.Canon(id);
            if (!groups.TryGetValue(key, out var g)) { g = (id, []); groups[key] = g; order.Add(key); }
            g.Rows.Add(doc);
        }
        var result = new List<BsonDocument>();
        foreach (var key in order)
        {
            var (id, rows) = groups[key];
            var output = new BsonDocument("_id", id);
            foreach (var e in spec)
            {
                if (e.Name == "_id") continue;
                var acc = e.Value.AsBsonDocument.GetElement(0);
                output[e.Name] = Accumulate(acc.Name, acc.Value, rows);
            }
            result.Add(output);
        }
        return result;
    }

    private static BsonValue Accumulate(string op, BsonValue arg, List<BsonDocument> rows)
    {
        IEnumerable<BsonValue?> Values() => rows.Select(r => Expr.Eval(arg, r));
        switch (op)
        {
            case "$sum": return Expr.Sum(Values().Where(Query.IsNumber)!);
            case "$count": return rows.Count;
            case "$avg":
            {
                var numbers = Values().Where(Query.IsNumber).Select(v => v!.ToDouble()).ToList();
                return numbers.Count == 0 ? BsonNull.Value : numbers.Average();
            }
            case "$min":
            case "$max":
            {
                BsonValue? best = null;
                foreach (var v in Values())
                    if (v is not null && !v.IsBsonNull && (best is null || (op == "$min" ? Query.Compare(v, best) < 0 : Query.Compare(v, best) > 0))) best = v;
                return best ?? BsonNull.Value;
            }
            case "$first": return rows.Count == 0 ? BsonNull.Value : Expr.Eval(arg, rows[0]) ?? BsonNull.Value;
            case "$last": return rows.Count == 0 ? BsonNull.Value : Expr.Eval(arg, rows[^1]) ?? BsonNull.Value;
            case "$push": return new BsonArray(Values().Where(v => v is not null));
            case "$addToSet":
            {
                var set = new BsonArray();
                foreach (var v in Values())
                    if (v is not null && !set.Any(x => Query.Same(x, v))) set.Add(v);
                return set;
            }
            case "$median":
            case "$percentile":
            {
                var spec = arg.AsBsonDocument;
                var numbers = rows.Select(r => Expr.Eval(spec["input"], r)).Where(Query.IsNumber).Select(v => v!.ToDouble()).Order().ToList();
                var ps = op == "$median" ? [0.5] : spec["p"].AsBsonArray.Select(p => p.ToDouble()).ToList();
                var picked = ps.Select(p => numbers.Count == 0 ? (BsonValue)BsonNull.Value
                    : numbers[Math.Clamp((int)Math.Ceiling(p * numbers.Count) - 1, 0, numbers.Count - 1)]).ToList();
                return op == "$median" ? picked[0] : new BsonArray(picked);
            }
            default: throw new MongoError(15952, "Location15952", $"unknown group operator '{op}'");
        }
    }

    /// <summary>The vector search stage of the chat corpus ({cosmosSearch: {vector, path, k}}): cosine similarity, best k first.</summary>
    private static List<BsonDocument> Search(List<BsonDocument> docs, BsonDocument spec)
    {
        // Only the cosmosSearch form is answered, always by cosine over every document holding an
        // array at the path, with no vector index consulted; vectors of different lengths are
        // compared over the shorter one.
        if (!spec.TryGetValue("cosmosSearch", out var cs) || cs is not BsonDocument search)
            throw new MongoError(40324, "Location40324", "$search is only answered here in its cosmosSearch (vector) form");
        var query = search["vector"].AsBsonArray.Select(v => v.ToDouble()).ToArray();
        var path = search["path"].AsString;
        int k = search.GetValue("k", 10).ToInt32();
        var scored = new List<(BsonDocument Doc, double Score)>();
        foreach (var doc in docs)
        {
            if (Query.Resolve(doc, path).FirstOrDefault() is not BsonArray vector) continue;
            double dot = 0, a = 0, b = 0;
            for (int i = 0; i < Math.Min(vector.Count, query.Length); i++)
            {
                double x = vector[i].ToDouble(), y = query[i];
                dot += x * y; a += x * x; b += y * y;
            }
            scored.Add((doc, a == 0 || b == 0 ? 0 : dot / Math.Sqrt(a * b)));
        }
        var best = scored.OrderByDescending(s => s.Score).Take(k).ToList();
        foreach (var (doc, score) in best) Scores.AddOrUpdate(doc, score);
        return best.Select(s => s.Doc).ToList();
    }
}

/// <summary>Aggregation expressions. A C# null stands for a missing value.</summary>
public static class Expr
{
    public static bool Truthy(BsonValue? v) => v is not null && v.BsonType switch
    {
        BsonType.Null or BsonType.Undefined => false,
        BsonType.Boolean => v.AsBoolean,
        BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => v.ToDouble() != 0,
        _ => true,
    };

    public static BsonValue Sum(IEnumerable<BsonValue> values)
    {
        BsonValue total = new BsonInt32(0);
        foreach (var v in values) total = Update.Arith(total, v, false);
        return total;
    }

    public static BsonValue? Eval(BsonValue expr, BsonDocument root, Dictionary<string, BsonValue>? vars = null)
    {
        switch (expr)
        {
            case BsonString s when s.AsString.StartsWith("$$"):
            {
                var text = s.AsString[2..];
                var dot = text.IndexOf('.');
                var name = dot < 0 ? text : text[..dot];
                BsonValue? start = name switch
                {
                    "ROOT" or "CURRENT" => root,
                    "REMOVE" => null,
                    "NOW" => new BsonDateTime(DateTime.UtcNow),
                    _ => vars is not null && vars.TryGetValue(name, out var bound) ? bound
                        : throw new MongoError(17276, "Location17276", $"Use of undefined variable: {name}"),
                };
                // $$NOW is read afresh at each evaluation, so it can differ between documents,
                // where MongoDB holds one value for the whole operation.
                return dot < 0 || start is null ? start : Path(start, text[(dot + 1)..].Split('.'), 0);
            }
            case BsonString s when s.AsString.StartsWith('$'):
                return Path(root, s.AsString[1..].Split('.'), 0);
            case BsonArray a:
                return new BsonArray(a.Select(x => Eval(x, root, vars) ?? BsonNull.Value));
            case BsonDocument d when d.ElementCount == 1 && d.GetElement(0).Name.StartsWith('$'):
                return Operator(d.GetElement(0).Name, d.GetElement(0).Value, root, vars);
            case BsonDocument d:
            {
                var made = new BsonDocument();
                foreach (var e in d)
                {
                    var v = Eval(e.Value, root, vars);
                    if (v is not null) made[e.Name] = v;
                }
                return made;
            }
            default:
                return expr;
        }
    }

    private static BsonValue? Path(BsonValue v, string[] parts, int i)
    {
        if (i == parts.Length) return v;
        if (v is BsonDocument d) return d.TryGetValue(parts[i], out var next) ? Path(next, parts, i + 1) : null;
        if (v is BsonArray a) return new BsonArray(a.Select(x => Path(x, parts, i)).Where(x => x is not null));
        return null;
    }

    private static List<BsonValue?> Args(BsonValue arg, BsonDocument root, Dictionary<string, BsonValue>? vars) =>
        arg is BsonArray a ? a.Select(x => Eval(x, root, vars)).ToList() : [Eval(arg, root, vars)];

    /// <summary>Expression comparison: missing sorts below null.</summary>
    private static int Cmp(BsonValue? a, BsonValue? b) =>
        a is null ? (b is null ? 0 : -1) : b is null ? 1 : Query.Compare(a, b);

    private static bool Nullish(BsonValue? v) => v is null || v.IsBsonNull || v.IsBsonUndefined;

    private static BsonValue? Operator(string op, BsonValue arg, BsonDocument root, Dictionary<string, BsonValue>? vars)
    {
        List<BsonValue?> A() => Args(arg, root, vars);
        switch (op)
        {
            case "$literal": return arg;
            case "$eq": { var x = A(); return Cmp(x[0], x[1]) == 0; }
            case "$ne": { var x = A(); return Cmp(x[0], x[1]) != 0; }
            case "$gt": { var x = A(); return Cmp(x[0], x[1]) > 0; }
            case "$gte": { var x = A(); return Cmp(x[0], x[1]) >= 0; }
            case "$lt": { var x = A(); return Cmp(x[0], x[1]) < 0; }
            case "$lte": { var x = A(); return Cmp(x[0], x[1]) <= 0; }
            case "$cmp": { var x = A(); return Math.Sign(Cmp(x[0], x[1])); }
            case "$and": return A().All(Truthy);
            case "$or": return A().Any(Truthy);
            case "$not": return !Truthy(A()[0]);
            case "$cond":
                if (arg is BsonDocument c)
                    return Truthy(Eval(c["if"], root, vars)) ? Eval(c["then"], root, vars) : Eval(c["else"], root, vars);
                return Truthy(Eval(arg[0], root, vars)) ? Eval(arg[1], root, vars) : Eval(arg[2], root, vars);
            case "$ifNull":
            {
                var x = A();
                return x.Take(x.Count - 1).FirstOrDefault(v => !Nullish(v)) ?? x[^1];
            }
            case "$switch":
            {
                foreach (var branch in arg["branches"].AsBsonArray)
                    if (Truthy(Eval(branch["case"], root, vars))) return Eval(branch["then"], root, vars);
                return arg.AsBsonDocument.TryGetValue("default", out var dflt) ? Eval(dflt, root, vars)
                    : throw new MongoError(40066, "Location40066", "$switch could not find a matching branch for an input, and no default was specified.");
            }
            case "$add":
            {
                var x = A();
                if (x.Any(Nullish)) return BsonNull.Value;
                var date = x.FirstOrDefault(v => v!.IsValidDateTime);
                var sum = Sum(x.Where(v => !v!.IsValidDateTime)!);
                // Only the first date is kept and any further dates are dropped from the sum,
                // where MongoDB rejects an $add with more than one date.
                return date is null ? sum : new BsonDateTime(date.AsBsonDateTime.MillisecondsSinceEpoch + sum.ToInt64());
            }
            case "$subtract":
            {
                var x = A();
                if (Nullish(x[0]) || Nullish(x[1])) return BsonNull.Value;
                if (x[0]!.IsValidDateTime && x[1]!.IsValidDateTime)
                    return x[0]!.AsBsonDateTime.MillisecondsSinceEpoch - x[1]!.AsBsonDateTime.MillisecondsSinceEpoch;
                if (x[0]!.IsValidDateTime) return new BsonDateTime(x[0]!.AsBsonDateTime.MillisecondsSinceEpoch - x[1]!.ToInt64());
                return Update.Arith(x[0]!, Update.Arith(x[1]!, -1, true), false);
            }
            case "$multiply":
            {
                var x = A();
                if (x.Any(Nullish)) return BsonNull.Value;
                BsonValue product = 1;
                foreach (var v in x) product = Update.Arith(product, v!, true);
                return product;
            }
            case "$divide":
            {
                var x = A();
                if (Nullish(x[0]) || Nullish(x[1])) return BsonNull.Value;
                if (x[1]!.ToDouble() == 0) throw new MongoError(2, "BadValue", "can't $divide by zero");
                return x[0]!.ToDouble() / x[1]!.ToDouble();
            }
            // $mod here always yields a double, and NaN for a zero divisor, where MongoDB keeps
            // integer types and rejects a zero divisor.
            case "$mod": { var x = A(); return Nullish(x[0]) || Nullish(x[1]) ? BsonNull.Value : x[0]!.ToDouble() % x[1]!.ToDouble(); }
            // $abs, $floor and $ceil return doubles even for integer input, unlike MongoDB, which
            // keeps the input's integer type.
            case "$abs": { var x = A()[0]; return Nullish(x) ? BsonNull.Value : Math.Abs(x!.ToDouble()); }
            case "$floor": { var x = A()[0]; return Nullish(x) ? BsonNull.Value : Math.Floor(x!.ToDouble()); }
            case "$ceil": { var x = A()[0]; return Nullish(x) ? BsonNull.Value : Math.Ceiling(x!.ToDouble()); }
            case "$sum":
            case "$avg":
            case "$min":
            case "$max":
            {
                var x = A();
                var items = (x.Count == 1 && x[0] is BsonArray one ? one.ToList() : x.Where(v => v is not null).Select(v => v!).ToList());
                if (op == "$sum") return Sum(items.Where(Query.IsNumber));
                if (op == "$avg") { var n = items.Where(Query.IsNumber).ToList(); return n.Count == 0 ? BsonNull.Value : n.Average(v => v.ToDouble()); }
                var present = items.Where(v => !v.IsBsonNull).ToList();
                if (present.Count == 0) return BsonNull.Value;
                return op == "$min" ? present.MinBy(v => v, Comparer<BsonValue>.Create(Query.Compare)) : present.MaxBy(v => v, Comparer<BsonValue>.Create(Query.Compare));
            }
            case "$size":
            {
                var x = A()[0];
                return x is BsonArray a ? a.Count : throw new MongoError(17124, "Location17124", $"The argument to $size must be an array. Type of argument: {(x is null ? "missing" : x.BsonType.ToString())}");
            }
            case "$isArray": return A()[0] is BsonArray;
            case "$arrayElemAt":
            {
                var x = A();
                // A first argument that is not an array gives null, where MongoDB raises an error
                // unless it is null or missing.
                if (x[0] is not BsonArray a) return BsonNull.Value;
                int i = x[1]!.ToInt32();
                if (i < 0) i += a.Count;
                return i >= 0 && i < a.Count ? a[i] : null;
            }
            case "$first": return A()[0] is BsonArray { Count: > 0 } f ? f[0] : null;
            case "$last": return A()[0] is BsonArray { Count: > 0 } l ? l[^1] : null;
            // A second argument that is not an array yields false, where MongoDB raises an error.
            case "$in": { var x = A(); return x[1] is BsonArray a && a.Any(v => Cmp(v, x[0]) == 0); }
            case "$concatArrays":
            {
                var x = A();
                return x.Any(Nullish) ? BsonNull.Value : new BsonArray(x.SelectMany(v => v!.AsBsonArray));
            }
            case "$filter":
            case "$map":
            {
                var spec = arg.AsBsonDocument;
                if (Eval(spec["input"], root, vars) is not BsonArray input) return BsonNull.Value;
                var name = spec.GetValue("as", "this").AsString;
                var scope = vars is null ? new Dictionary<string, BsonValue>() : new Dictionary<string, BsonValue>(vars);
                var result = new BsonArray();
                foreach (var item in input)
                {
                    scope[name] = item;
                    if (op == "$map") result.Add(Eval(spec["in"], root, scope) ?? BsonNull.Value);
                    else if (Truthy(Eval(spec["cond"], root, scope))) result.Add(item);
                }
                return result;
            }
            case "$concat":
            {
                var x = A();
                return x.Any(Nullish) ? BsonNull.Value : string.Concat(x.Select(v => v!.AsString));
            }
            case "$toLower": { var x = A()[0]; return Nullish(x) ? "" : x!.ToString()!.ToLowerInvariant(); }
            case "$toUpper": { var x = A()[0]; return Nullish(x) ? "" : x!.ToString()!.ToUpperInvariant(); }
            // Length counts UTF-16 units, so a character outside the Basic Multilingual Plane
            // counts as two, unlike MongoDB's count of code points.
            case "$strLenCP": return A()[0]!.AsString.Length;
            case "$substrCP":
            // $substr is treated like $substrCP, in UTF-16 units; in MongoDB it counts UTF-8
            // bytes, as $substrBytes does.
            case "$substr":
            {
                var x = A();
                var text = Nullish(x[0]) ? "" : x[0]!.ToString()!;
                int start = Math.Min(x[1]!.ToInt32(), text.Length);
                int length = x[2]!.ToInt32();
                return length < 0 ? text[start..] : text.Substring(start, Math.Min(length, text.Length - start));
            }
            case "$toString":
            {
                var x = A()[0];
                return Nullish(x) ? BsonNull.Value : x!.IsValidDateTime ? x.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : x.IsString ? x : x.ToString();
            }
            case "$mergeObjects":
            {
                var merged = new BsonDocument();
                foreach (var v in A()) if (v is BsonDocument d) merged.Merge(d, true);
                return merged;
            }
            case "$type":
            {
                var x = A()[0];
                return x is null ? "missing" : x.BsonType switch
                {
                    BsonType.Double => "double", BsonType.String => "string", BsonType.Document => "object",
                    BsonType.Array => "array", BsonType.Binary => "binData", BsonType.ObjectId => "objectId",
                    BsonType.Boolean => "bool", BsonType.DateTime => "date", BsonType.Null => "null",
                    BsonType.RegularExpression => "regex", BsonType.Int32 => "int", BsonType.Int64 => "long",
                    BsonType.Decimal128 => "decimal", BsonType.Timestamp => "timestamp", _ => x.BsonType.ToString(),
                };
            }
            case "$meta":
                return arg.AsString is "searchScore" or "vectorSearchScore" && Aggregate.Scores.TryGetValue(root, out var score) ? score : null;
            default:
                throw new MongoError(168, "InvalidPipelineOperator", $"Unrecognized expression '{op}'");
        }
    }
}
