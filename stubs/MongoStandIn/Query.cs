// A small stand-in for a MongoDB server for running and testing this project here, not MongoDB.
// Query side: BSON ordering, dotted paths, filter matching, projection and sort.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoStandIn;

/// <summary>An error answered to the client as {ok: 0, code, codeName, errmsg}.</summary>
public sealed class MongoError(int code, string codeName, string message) : Exception(message)
{
    public int Code { get; } = code;
    public string CodeName { get; } = codeName;
    public BsonDocument? Extra { get; init; }
}

public static class Query
{
    // ---------- ordering ----------

    /// <summary>The server's order of types: MinKey, null, numbers, strings, objects, arrays, binary, ObjectId, bool, date, timestamp, regex, MaxKey.</summary>
    public static int Rank(BsonValue v) => v.BsonType switch
    {
        BsonType.MinKey => 1,
        BsonType.Null or BsonType.Undefined => 2,
        BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => 3,
        BsonType.String or BsonType.Symbol => 4,
        BsonType.Document => 5,
        BsonType.Array => 6,
        BsonType.Binary => 7,
        BsonType.ObjectId => 8,
        BsonType.Boolean => 9,
        BsonType.DateTime => 10,
        BsonType.Timestamp => 11,
        BsonType.RegularExpression => 12,
        BsonType.MaxKey => 14,
        _ => 13,
    };

    public static int Compare(BsonValue a, BsonValue b)
    {
        int ra = Rank(a), rb = Rank(b);
        if (ra != rb) return ra.CompareTo(rb);
        switch (ra)
        {
            case 3:
                if (a.BsonType is BsonType.Int32 or BsonType.Int64 && b.BsonType is BsonType.Int32 or BsonType.Int64)
                    return a.ToInt64().CompareTo(b.ToInt64());
                if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
                {
                    try { return ToDecimal(a).CompareTo(ToDecimal(b)); } catch (OverflowException) { }
                }
                return a.ToDouble().CompareTo(b.ToDouble());
            case 4: return string.CompareOrdinal(a.BsonType == BsonType.Symbol ? a.AsBsonSymbol.Name : a.AsString,
                                                 b.BsonType == BsonType.Symbol ? b.AsBsonSymbol.Name : b.AsString);
            case 5:
            {
                var da = a.AsBsonDocument; var db = b.AsBsonDocument;
                for (int i = 0; i < Math.Min(da.ElementCount, db.ElementCount); i++)
                {
                    var ea = da.GetElement(i); var eb = db.GetElement(i);
                    int c = Rank(ea.Value).CompareTo(Rank(eb.Value));
                    if (c == 0) c = string.CompareOrdinal(ea.Name, eb.Name);
                    if (c == 0) c = Compare(ea.Value, eb.Value);
                    if (c != 0) return c;
                }
                return da.ElementCount.CompareTo(db.ElementCount);
            }
            case 6:
            {
                var aa = a.AsBsonArray; var ab = b.AsBsonArray;
                for (int i = 0; i < Math.Min(aa.Count, ab.Count); i++)
                {
                    int c = Compare(aa[i], ab[i]);
                    if (c != 0) return c;
                }
                return aa.Count.CompareTo(ab.Count);
            }
            case 7:
            {
                var ba = a.AsBsonBinaryData; var bb = b.AsBsonBinaryData;
                int c = ba.Bytes.Length.CompareTo(bb.Bytes.Length);
                if (c == 0) c = ((int)ba.SubType).CompareTo((int)bb.SubType);
                return c != 0 ? c : ba.Bytes.AsSpan().SequenceCompareTo(bb.Bytes);
            }
            case 8: return a.AsObjectId.CompareTo(b.AsObjectId);
            case 9: return a.AsBoolean.CompareTo(b.AsBoolean);
            case 10: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
            case 11: return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
            case 12:
            {
                int c = string.CompareOrdinal(a.AsBsonRegularExpression.Pattern, b.AsBsonRegularExpression.Pattern);
                return c != 0 ? c : string.CompareOrdinal(a.AsBsonRegularExpression.Options, b.AsBsonRegularExpression.Options);
            }
            default: return string.CompareOrdinal(a.ToString(), b.ToString());
        }
    }

    public static bool Same(BsonValue a, BsonValue b) => Compare(a, b) == 0;

    public static decimal ToDecimal(BsonValue v) => v.BsonType switch
    {
        BsonType.Decimal128 => Decimal128.ToDecimal(v.AsDecimal128),
        BsonType.Double => (decimal)v.AsDouble,
        _ => v.ToInt64(),
    };

    public static bool IsNumber(BsonValue? v) => v is not null && v.BsonType is BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128;

    /// <summary>A string equal for values the server counts equal (1 and 1.0 alike): the key of unique indexes, groups and distinct.</summary>
    public static string Canon(BsonValue? v)
    {
        var sb = new StringBuilder();
        Canon(v ?? BsonNull.Value, sb);
        return sb.ToString();
    }

    private static void Canon(BsonValue v, StringBuilder sb)
    {
        switch (v.BsonType)
        {
            case BsonType.Null or BsonType.Undefined: sb.Append('z'); break;
            case BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128:
                // A Decimal128 keeps its own written digits while a double goes through "R", so
                // NumberDecimal("1.0") gives n1.0 against n1 for the int 1, and the double -0.0
                // gives n-0 against n0. MongoDB counts both pairs equal as keys for unique
                // indexes, groups and distinct; this stub keys them apart.
                sb.Append('n').Append(v.BsonType == BsonType.Decimal128 ? v.AsDecimal128.ToString()
                    : v.BsonType == BsonType.Double ? v.AsDouble.ToString("R", CultureInfo.InvariantCulture)
                    : v.ToInt64().ToString(CultureInfo.InvariantCulture));
                break;
            case BsonType.String: sb.Append('s').Append(v.AsString.Length).Append(':').Append(v.AsString); break;
            case BsonType.Document:
                sb.Append('{');
                foreach (var e in v.AsBsonDocument) { sb.Append(e.Name.Length).Append(':').Append(e.Name); Canon(e.Value, sb); }
                sb.Append('}');
                break;
            case BsonType.Array:
                sb.Append('[');
                foreach (var e in v.AsBsonArray) { Canon(e, sb); sb.Append(','); }
                sb.Append(']');
                break;
            default: sb.Append((int)v.BsonType).Append(v.ToJson()); break;
        }
    }

    // ---------- paths ----------

    /// <summary>The values a dotted path reaches, walking into arrays of documents; a leaf array stays whole.</summary>
    public static List<BsonValue> Resolve(BsonValue root, string path)
    {
        var found = new List<BsonValue>();
        Resolve(root, path.Split('.'), 0, found);
        return found;
    }

    private static void Resolve(BsonValue v, string[] parts, int i, List<BsonValue> found)
    {
        if (i == parts.Length) { found.Add(v); return; }
        if (v is BsonDocument d)
        {
            if (d.TryGetValue(parts[i], out var next)) Resolve(next, parts, i + 1, found);
        }
        else if (v is BsonArray a)
        {
            if (int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            {
                if (index < a.Count) Resolve(a[index], parts, i + 1, found);
            }
            foreach (var item in a)
                if (item is BsonDocument) Resolve(item, parts, i, found);
        }
    }

    // ---------- matching ----------

    public static bool Match(BsonDocument doc, BsonDocument filter)
    {
        foreach (var e in filter)
        {
            switch (e.Name)
            {
                case "$and": if (!e.Value.AsBsonArray.All(f => Match(doc, f.AsBsonDocument))) return false; break;
                case "$or": if (!e.Value.AsBsonArray.Any(f => Match(doc, f.AsBsonDocument))) return false; break;
                case "$nor": if (e.Value.AsBsonArray.Any(f => Match(doc, f.AsBsonDocument))) return false; break;
                case "$expr": if (!Expr.Truthy(Expr.Eval(e.Value, doc))) return false; break;
                case "$comment": break;
                default:
                    // $where, $text and $jsonSchema fall here and fail as unknown top level
                    // operators. MongoDB accepts all three as query operators.
                    if (e.Name.StartsWith('$')) throw new MongoError(2, "BadValue", $"unknown top level operator: {e.Name}");
                    if (!MatchField(doc, e.Name, e.Value)) return false;
                    break;
            }
        }
        return true;
    }

    private static bool IsOperatorDoc(BsonValue v) =>
        v is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$');

    public static bool MatchField(BsonDocument doc, string path, BsonValue cond)
    {
        var values = Resolve(doc, path);
        if (!IsOperatorDoc(cond)) return cond is BsonRegularExpression re ? AnyElement(values, v => RegexMatch(v, re)) : Equals(values, cond);
        var ops = cond.AsBsonDocument;
        foreach (var op in ops)
            if (!MatchOperator(doc, path, values, op.Name, op.Value, ops)) return false;
        return true;
    }

    /// <summary>True when the test holds for a value or, where the value is an array, for one of its elements.</summary>
    private static bool AnyElement(List<BsonValue> values, Func<BsonValue, bool> test)
    {
        foreach (var v in values)
        {
            if (test(v)) return true;
            if (v is BsonArray a && a.Any(test)) return true;
        }
        return false;
    }

    private static bool Equals(List<BsonValue> values, BsonValue wanted)
    {
        if (wanted.IsBsonNull && (values.Count == 0 || values.Any(v => v.IsBsonNull))) return true;
        return AnyElement(values, v => Same(v, wanted));
    }

    private static bool InList(List<BsonValue> values, BsonArray list) =>
        list.Any(item => item is BsonRegularExpression re ? AnyElement(values, v => RegexMatch(v, re)) : Equals(values, item));

    private static bool Comparable(BsonValue v, BsonValue operand) =>
        Rank(v) == Rank(operand) || operand.BsonType is BsonType.MinKey or BsonType.MaxKey;

    private static bool MatchOperator(BsonDocument doc, string path, List<BsonValue> values, string op, BsonValue arg, BsonDocument ops)
    {
        switch (op)
        {
            case "$eq": return Equals(values, arg);
            case "$ne": return !Equals(values, arg);
            case "$gt": return AnyElement(values, v => Comparable(v, arg) && Compare(v, arg) > 0);
            case "$gte": return (arg.IsBsonNull && values.Count == 0) || AnyElement(values, v => Comparable(v, arg) && Compare(v, arg) >= 0);
            case "$lt": return AnyElement(values, v => Comparable(v, arg) && Compare(v, arg) < 0);
            case "$lte": return (arg.IsBsonNull && values.Count == 0) || AnyElement(values, v => Comparable(v, arg) && Compare(v, arg) <= 0);
            case "$in": return InList(values, arg.AsBsonArray);
            case "$nin": return !InList(values, arg.AsBsonArray);
            case "$exists": return (values.Count > 0) == Expr.Truthy(arg);
            case "$regex":
            {
                var options = ops.GetValue("$options", "").AsString;
                var re = arg is BsonRegularExpression r
                    ? new BsonRegularExpression(r.Pattern, options.Length > 0 ? options : r.Options)
                    : new BsonRegularExpression(arg.AsString, options);
                return AnyElement(values, v => RegexMatch(v, re));
            }
            case "$options": return true;
            case "$not":
                if (arg is BsonRegularExpression nre) return !AnyElement(values, v => RegexMatch(v, nre));
                // A plain value such as {$not: 5} is matched as equality and then negated here.
                // MongoDB refuses it with an error, since $not needs a regex or an operator
                // document.
                return !MatchField(doc, path, arg);
            case "$elemMatch":
            {
                var sub = arg.AsBsonDocument;
                bool valueForm = sub.ElementCount > 0 && sub.All(e => e.Name.StartsWith('$') && e.Name is not ("$and" or "$or" or "$nor" or "$expr"));
                return values.Any(v => v is BsonArray a && a.Any(item => valueForm
                    ? MatchField(new BsonDocument("v", item), "v", sub)
                    : item is BsonDocument d && Match(d, sub)));
            }
            case "$all":
            {
                var all = arg.AsBsonArray;
                return all.Count > 0 && all.All(item => item is BsonDocument d && d.Contains("$elemMatch")
                    ? MatchField(doc, path, d)
                    : item is BsonRegularExpression re ? AnyElement(values, v => RegexMatch(v, re)) : Equals(values, item));
            }
            case "$size": return values.Any(v => v is BsonArray a && a.Count == arg.ToInt32());
            case "$type":
            {
                var types = arg is BsonArray ta ? ta.ToList() : [arg];
                return types.Any(t => values.Any(v => TypeIs(v, t)) || AnyElement(values.Where(v => v is BsonArray).ToList(), v => v is not BsonArray && TypeIs(v, t)));
            }
            case "$mod":
            {
                var m = arg.AsBsonArray;
                return AnyElement(values, v => IsNumber(v) && (long)v.ToDouble() % m[0].ToInt64() == m[1].ToInt64());
            }
            case "$comment": return true;
            default: throw new MongoError(2, "BadValue", $"unknown operator: {op}");
        }
    }

    private static readonly Dictionary<string, int> TypeNames = new()
    {
        ["double"] = 1, ["string"] = 2, ["object"] = 3, ["array"] = 4, ["binData"] = 5, ["undefined"] = 6,
        ["objectId"] = 7, ["bool"] = 8, ["date"] = 9, ["null"] = 10, ["regex"] = 11, ["javascript"] = 13,
        ["int"] = 16, ["timestamp"] = 17, ["long"] = 18, ["decimal"] = 19, ["minKey"] = -1, ["maxKey"] = 127,
    };

    private static bool TypeIs(BsonValue v, BsonValue type)
    {
        if (type.IsString && type.AsString == "number") return IsNumber(v);
        // An alias missing from TypeNames maps to 0, and no BSON type has that code, so the test
        // quietly matches nothing. MongoDB refuses an unknown type alias with a BadValue error.
        int code = type.IsString ? TypeNames.GetValueOrDefault(type.AsString, 0) : type.ToInt32();
        return (int)v.BsonType == code;
    }

    private static readonly Dictionary<(string, string), Regex> Regexes = new();

    public static Regex ToRegex(BsonRegularExpression re)
    {
        lock (Regexes)
        {
            if (Regexes.TryGetValue((re.Pattern, re.Options), out var found)) return found;
            var options = RegexOptions.CultureInvariant;
            foreach (char c in re.Options)
                options |= c switch { 'i' => RegexOptions.IgnoreCase, 'm' => RegexOptions.Multiline, 's' => RegexOptions.Singleline, 'x' => RegexOptions.IgnorePatternWhitespace, _ => 0 };
            // Patterns run on the .NET regex engine rather than PCRE, so syntax the two engines
            // read differently matches differently here. Option letters other than i, m, s and x
            // are dropped without any error.
            var made = new Regex(re.Pattern, options);
            if (Regexes.Count < 1000) Regexes[(re.Pattern, re.Options)] = made;
            return made;
        }
    }

    private static bool RegexMatch(BsonValue v, BsonRegularExpression re) =>
        v is BsonRegularExpression same ? same.Pattern == re.Pattern && same.Options == re.Options
        : (v.IsString || v.IsBsonSymbol) && ToRegex(re).IsMatch(v.IsString ? v.AsString : v.AsBsonSymbol.Name);

    // ---------- projection ----------

    private static bool IsFlag(BsonValue v) => v.IsBoolean || IsNumber(v);

    /// <summary>Applies a find or $project projection: inclusion, exclusion, or computed fields (which count as inclusion).</summary>
    public static BsonDocument Project(BsonDocument doc, BsonDocument projection)
    {
        if (projection.ElementCount == 0) return doc;
        bool inclusion = projection.Any(e => (e.Name != "_id" || projection.ElementCount == 1) && (!IsFlag(e.Value) || Expr.Truthy(e.Value)));
        bool keepId = !projection.TryGetValue("_id", out var idSpec) || !IsFlag(idSpec) || Expr.Truthy(idSpec);
        if (!inclusion)
        {
            var copy = doc.DeepClone().AsBsonDocument;
            foreach (var e in projection)
                if (e.Name != "_id" || !keepId) RemovePath(copy, e.Name.Split('.'), 0);
            return copy;
        }
        var result = new BsonDocument();
        if (keepId && doc.TryGetValue("_id", out var id))
        {
            if (idSpec is not null && !IsFlag(idSpec)) { var v = Expr.Eval(idSpec, doc); if (v is not null) result["_id"] = v; }
            else result["_id"] = id;
        }
        foreach (var e in projection)
        {
            if (e.Name == "_id") continue;
            // In an inclusion projection, a 0 or false flag on a field other than _id still
            // includes that field. For example, {a: 1, b: 0} returns both a and b. MongoDB rejects
            // this mix of inclusion and exclusion with an error.
            if (IsFlag(e.Value)) IncludePath(doc, result, e.Name.Split('.'), 0);
            else
            {
                var v = Expr.Eval(e.Value, doc);
                if (v is not null) Update.SetPath(result, e.Name, v);
            }
        }
        return result;
    }

    private static void IncludePath(BsonDocument from, BsonDocument into, string[] parts, int i)
    {
        if (!from.TryGetValue(parts[i], out var v)) return;
        if (i == parts.Length - 1) { into[parts[i]] = v; return; }
        if (v is BsonDocument sub)
        {
            var target = into.TryGetValue(parts[i], out var t) && t is BsonDocument td ? td : new BsonDocument();
            into[parts[i]] = target;
            IncludePath(sub, target, parts, i + 1);
        }
        else if (v is BsonArray arr)
        {
            var existing = into.TryGetValue(parts[i], out var t) && t is BsonArray ta ? ta : null;
            var target = new BsonArray();
            int k = 0;
            foreach (var item in arr)
            {
                if (item is not BsonDocument itemDoc) continue;
                var part = existing is not null && k < existing.Count && existing[k] is BsonDocument ed ? ed : new BsonDocument();
                IncludePath(itemDoc, part, parts, i + 1);
                target.Add(part);
                k++;
            }
            into[parts[i]] = target;
        }
    }

    private static void RemovePath(BsonValue v, string[] parts, int i)
    {
        if (v is BsonDocument d)
        {
            if (i == parts.Length - 1) d.Remove(parts[i]);
            else if (d.TryGetValue(parts[i], out var next)) RemovePath(next, parts, i + 1);
        }
        else if (v is BsonArray a)
            foreach (var item in a) RemovePath(item, parts, i);
    }

    // ---------- sort ----------

    public static List<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument? spec)
    {
        if (spec is null || spec.ElementCount == 0) return docs.ToList();
        // Any spec value that is not a negative number sorts ascending, so 0, 2, "x" or a $meta
        // document all act like 1. MongoDB accepts only 1, -1 or a $meta document and errors on
        // anything else.
        var keys = spec.Select(e => (Path: e.Name, Descending: e.Value.IsNumeric && e.Value.ToDouble() < 0)).ToList();
        // OrderBy is stable, so documents with equal keys keep their input order. MongoDB does not
        // promise any order among ties.
        return docs.Select(d => (Doc: d, Key: keys.Select(k => SortKey(d, k.Path, k.Descending)).ToArray()))
            .OrderBy(x => x.Key, Comparer<BsonValue[]>.Create((a, b) =>
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    int c = Compare(a[i], b[i]);
                    if (c != 0) return keys[i].Descending ? -c : c;
                }
                return 0;
            }))
            .Select(x => x.Doc).ToList();
    }

    /// <summary>An array sorts by its least element ascending and its greatest descending; missing sorts as null.</summary>
    private static BsonValue SortKey(BsonDocument d, string path, bool descending)
    {
        var flat = new List<BsonValue>();
        foreach (var v in Resolve(d, path))
            if (v is BsonArray a && a.Count > 0) flat.AddRange(a); else flat.Add(v);
        if (flat.Count == 0) return BsonNull.Value;
        var best = flat[0];
        foreach (var v in flat.Skip(1))
            if (descending ? Compare(v, best) > 0 : Compare(v, best) < 0) best = v;
        return best;
    }
}
