/*
 * Runs a query in memory over the items of one entity from the schema. Each item passes through a
 * recursive And/Or filter. After that the code takes one of two paths: it sorts the raw items, or
 * it groups them into QueryRow objects that carry aggregate values and sorts those rows. Both
 * paths then apply Skip and Top, and TotalCount records the count from before paging. A filter
 * compares each item value with condition text parsed to that value's type, while sorting and
 * Min/Max compare two item values with CompareValues, which places nulls first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Ixrito.Data;

/// <summary>
/// Runtime evaluator for the dialect-neutral <see cref="Query"/> model, executing against
/// the entities registered in a <see cref="QuerySchema"/>.
/// </summary>
public sealed class QueryEngine : IQueryExecutor
{
    public QueryEngine(QuerySchema schema) => Schema = schema;

    /// <summary>The entity registry this engine executes against.</summary>
    [Description("The entity registry this engine executes against.")]
    public QuerySchema Schema { get; }

    /// <inheritdoc />
    public QueryResult Execute(Query query)
    {
        // An entity name that is not registered fails here, before any item is read.
        var entity = Schema.Get(query.Entity) ?? throw new InvalidOperationException(
            $"Entity '{query.Entity}' is not registered.");

        // A null Filter keeps every item. Filtering runs before grouping, so it acts on source
        // items and never on aggregated rows.
        var matched = new List<object>();
        foreach (var item in entity.Items)
            if (query.Filter == null || Matches(entity, item, query.Filter)) matched.Add(item);

        // On the grouped path, ordering and paging apply to the grouped rows instead of the items.
        if (query.IsGrouped) return ExecuteGrouped(entity, query, matched);

        if (query.Order.Count > 0)
            matched.Sort((a, b) =>
            {
                // Order keys apply in sequence, so a later key only breaks ties left by earlier
                // ones. Negating the result for Descending also moves nulls from first to last.
                foreach (var order in query.Order)
                {
                    var result = CompareValues(entity.GetValue(a, order.Attribute), entity.GetValue(b, order.Attribute));
                    if (result != 0) return order.Descending ? -result : result;
                }
                return 0;
            });

        // The count is taken before paging, so it reports every match. For example, with 25
        // matches, Skip 10 and Top 5, Items holds 5 and TotalCount is 25.
        var totalCount = matched.Count;
        IEnumerable<object> page = matched;
        if (query.Skip is > 0) page = page.Skip(query.Skip.Value);
        // Top 0 yields an empty page. A null or negative Top means no limit.
        if (query.Top is >= 0) page = page.Take(query.Top.Value);

        return new QueryResult { Items = page.ToList(), TotalCount = totalCount, Entity = query.Entity };
    }

    private static QueryResult ExecuteGrouped(QuerySchema.Entity entity, Query query, List<object> matched)
    {
        // Columns list the grouping attributes first and then the aggregate aliases, in declared
        // order.
        var columns = new List<string>(query.Grouping);
        foreach (var aggregate in query.Aggregates) columns.Add(aggregate.EffectiveAlias);

        var groups = new Dictionary<string, (object[] Key, List<object> Items)>(StringComparer.OrdinalIgnoreCase);
        // This list keeps first-seen order, so rows come out in the order their groups first
        // appear.
        var order = new List<string>();
        foreach (var item in matched)
        {
            var key = new object?[query.Grouping.Count];
            for (var i = 0; i < key.Length; i++) key[i] = entity.GetValue(item, query.Grouping[i]);
            var signature = string.Join('\u0001', key.Select(ToText));
            if (!groups.TryGetValue(signature, out var group))
            {
                groups[signature] = group = (key, new List<object>());
                order.Add(signature);
            }
            group.Items.Add(item);
        }

        var rows = new List<QueryRow>(groups.Count);
        foreach (var signature in order)
        {
            var (key, items) = groups[signature];
            var row = new QueryRow();
            for (var i = 0; i < key.Length; i++) row.Set(query.Grouping[i], key[i]);
            foreach (var aggregate in query.Aggregates)
                row.Set(aggregate.EffectiveAlias, Fold(entity, aggregate, items));
            rows.Add(row);
        }

        // Rows sort by their own values, so order attributes name grouping columns or aggregate
        // aliases.
        if (query.Order.Count > 0)
            rows.Sort((a, b) =>
            {
                foreach (var o in query.Order)
                {
                    var result = CompareValues(a[o.Attribute], b[o.Attribute]);
                    if (result != 0) return o.Descending ? -result : result;
                }
                return 0;
            });

        // For grouped queries, TotalCount counts groups, not source items.
        var totalCount = rows.Count;
        IEnumerable<QueryRow> page = rows;
        if (query.Skip is > 0) page = page.Skip(query.Skip.Value);
        if (query.Top is >= 0) page = page.Take(query.Top.Value);

        return new QueryResult
        {
            Items = page.Cast<object>().ToList(),
            TotalCount = totalCount,
            Entity = query.Entity,
            Columns = columns,
        };
    }

    private static object? Fold(QuerySchema.Entity entity, AggregateClause aggregate, List<object> items)
    {
        // Count includes items whose attribute is null, and an empty group yields 0.
        if (aggregate.Function == AggregateFunction.Count) return items.Count;
        var attribute = aggregate.Attribute ?? "";
        object? best = null;
        double sum = 0;
        var numeric = 0;
        foreach (var item in items)
        {
            var value = entity.GetValue(item, attribute);
            // Sum, Average, Min and Max all skip null values.
            if (value is null) continue;
            switch (aggregate.Function)
            {
                case AggregateFunction.Sum:
                case AggregateFunction.Average:
                    // Any value that cannot convert to double is skipped and does not count toward
                    // the divisor. For example, the values 2, null, "x" and 4 give a sum of 6 and
                    // an average of 3. A sum comes back as a double even when the inputs are
                    // integers.
                    try { sum += Convert.ToDouble(value, CultureInfo.InvariantCulture); numeric++; }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { }
                    break;
                case AggregateFunction.Min:
                    // The first non-null value seeds the running best, and later values replace it
                    // according to CompareValues.
                    if (best is null || CompareValues(value, best) < 0) best = value;
                    break;
                case AggregateFunction.Max:
                    if (best is null || CompareValues(value, best) > 0) best = value;
                    break;
            }
        }
        // Sum and Average are null when no value converted. Min and Max are null when every value
        // was null.
        return aggregate.Function switch
        {
            AggregateFunction.Sum => numeric > 0 ? sum : null,
            AggregateFunction.Average => numeric > 0 ? sum / numeric : null,
            _ => best,
        };
    }

    // MARK: - Evaluation

    private static bool Matches(QuerySchema.Entity entity, object item, FilterGroup group)
    {
        // Under And the group fails at the first failing member, and under Or it passes at the
        // first passing one. Conditions are checked before subgroups.
        var and = group.Logic == LogicalOperator.And;
        foreach (var condition in group.Conditions)
        {
            var passes = Evaluate(entity, item, condition);
            if (and && !passes) return false;
            if (!and && passes) return true;
        }
        foreach (var sub in group.Groups)
        {
            var passes = Matches(entity, item, sub);
            if (and && !passes) return false;
            if (!and && passes) return true;
        }
        // After the loops, And means every member passed and Or means none did. An empty group
        // passes under either logic.
        return and || (group.Conditions.Count == 0 && group.Groups.Count == 0);
    }

    private static bool Evaluate(QuerySchema.Entity entity, object item, QueryCondition condition)
    {
        var value = entity.GetValue(item, condition.Attribute);
        switch (condition.Operator)
        {
            case QueryOperator.Null: return value is null;
            case QueryOperator.NotNull: return value is not null;
            // In matches when the value equals any listed entry under typed comparison. A null or
            // empty list never matches.
            case QueryOperator.In:
                return condition.Values is { Count: > 0 } values &&
                    values.Any(v => TryCompare(value, v, out var r) && r == 0);
        }
        // A null condition value is treated as empty text.
        var text = condition.Value ?? "";
        switch (condition.Operator)
        {
            // Text operators use the value's invariant text, so a null value reads as "" and still
            // matches Contains "".
            case QueryOperator.Contains: return ToText(value).Contains(text, StringComparison.OrdinalIgnoreCase);
            case QueryOperator.BeginsWith: return ToText(value).StartsWith(text, StringComparison.OrdinalIgnoreCase);
            case QueryOperator.EndsWith: return ToText(value).EndsWith(text, StringComparison.OrdinalIgnoreCase);
        }
        // When no comparison is possible, only NotEqual passes. A null value or unparseable
        // condition text causes this: for example, the value 5 against "abc" fails Equal and
        // passes NotEqual.
        if (!TryCompare(value, text, out var result)) return condition.Operator == QueryOperator.NotEqual;
        return condition.Operator switch
        {
            QueryOperator.Equal => result == 0,
            QueryOperator.NotEqual => result != 0,
            QueryOperator.GreaterThan => result > 0,
            QueryOperator.GreaterOrEqual => result >= 0,
            QueryOperator.LessThan => result < 0,
            QueryOperator.LessOrEqual => result <= 0,
            _ => false,
        };
    }

    /// <summary>
    /// IFormattable values format with the invariant culture, so 1.5 always reads "1.5".
    /// </summary>
    private static string ToText(object? value) => value switch
    {
        null => "",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>Compares <paramref name="value"/> to the textual <paramref name="condition"/> with
    /// typed parsing: instance dates/numbers/booleans compare as values, never as display text.</summary>
    private static bool TryCompare(object? value, string condition, out int result)
    {
        // The order of the cases matters: strings come first, and Enum precedes IComparable
        // because enums are comparable. All numeric types compare as double. For example, int 10
        // against "9.5" gives 1, so GreaterThan passes, while a text comparison would rank "10"
        // below "9.5".
        result = 0;
        switch (value)
        {
            case null: return false;
            case string s:
                result = string.Compare(s, condition, StringComparison.OrdinalIgnoreCase);
                return true;
            case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                if (!double.TryParse(condition, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
                var dv = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                result = dv.CompareTo(d);
                return true;
            case bool b:
                if (!bool.TryParse(condition, out var bc)) return false;
                result = b.CompareTo(bc);
                return true;
            case DateTime date:
                if (!DateTime.TryParse(condition, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return false;
                result = date.CompareTo(dt);
                return true;
            case DateOnly date:
                if (!DateOnly.TryParse(condition, CultureInfo.InvariantCulture, out var d2)) return false;
                result = date.CompareTo(d2);
                return true;
            case TimeOnly time:
                if (!TimeOnly.TryParse(condition, CultureInfo.InvariantCulture, out var t)) return false;
                result = time.CompareTo(t);
                return true;
            // Enums compare by name, so ordering follows the names, not the underlying numbers.
            case Enum e:
                result = string.Compare(e.ToString(), condition, StringComparison.OrdinalIgnoreCase);
                return true;
            case IComparable comparable:
                try
                {
                    // Types that are not IConvertible are parsed through their TypeDescriptor
                    // converter. A conversion failure of any caught kind returns false, as if the
                    // value were not comparable.
                    var converted = value is IConvertible
                        ? Convert.ChangeType(condition, value.GetType(), CultureInfo.InvariantCulture)
                        : TypeDescriptor.GetConverter(value.GetType()).ConvertFromInvariantString(condition);
                    result = comparable.CompareTo(converted);
                    return true;
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or NotSupportedException) { return false; }
            default:
                result = string.Compare(ToText(value), condition, StringComparison.OrdinalIgnoreCase);
                return true;
        }
    }

    /// <summary>
    /// Nulls order before any value, and strings compare case-insensitively. Mixed types fall back
    /// to invariant text, so int 10 against long 9 compares "10" with "9" and ranks 10 lower.
    /// </summary>
    private static int CompareValues(object? a, object? b)
    {
        if (a is null && b is null) return 0;
        if (a is null) return -1;
        if (b is null) return 1;
        if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
        if (a is IComparable comparable && a.GetType() == b.GetType()) return comparable.CompareTo(b);
        return string.Compare(ToText(a), ToText(b), StringComparison.OrdinalIgnoreCase);
    }
}
