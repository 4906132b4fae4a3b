/*
 * Describes a query as plain data: an entity name, a tree of filter groups, grouping, aggregates,
 * ordering and paging. The fluent methods on Query and FilterGroup append to these lists and
 * return the same instance, so calls chain and each call adds rather than replaces. Take and
 * Offset are the exception and overwrite their value. Nothing here evaluates a query; it is a
 * shape that serializes to JSON and is read by an executor.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Ixrito.Data;

public sealed class QueryCondition
{
    [Description("The attribute (property) name, case-insensitive.")]
    public string Attribute { get; set; } = "";
    [Description("How the attribute is tested.")]
    public QueryOperator Operator { get; set; }
    [Description("The comparison value (unused for Null/NotNull/In).")]
    public string? Value { get; set; }
    [Description("The value set for the In operator.")]
    public List<string>? Values { get; set; }
}

public sealed class FilterGroup
{
    [Description("How this group's conditions and subgroups combine.")]
    public LogicalOperator Logic { get; set; }
    [Description("Leaf attribute tests.")]
    public List<QueryCondition> Conditions { get; set; } = new();
    [Description("Nested groups (arbitrary And/Or nesting).")]
    public List<FilterGroup> Groups { get; set; } = new();

    public FilterGroup Condition(string attribute, QueryOperator op, object? value = null)
    {
        // The value is stored as its ToString text, so numbers format with the current culture:
        // 2.5 may become "2,5" under a comma-decimal culture. A null value stays null, which is
        // what Null/NotNull tests use.
        Conditions.Add(new QueryCondition { Attribute = attribute, Operator = op, Value = value?.ToString() });
        return this;
    }
    public FilterGroup ConditionIn(string attribute, params string[] values)
    {
        // ToList copies the params array, so later changes to a passed array don't alter the
        // condition.
        Conditions.Add(new QueryCondition { Attribute = attribute, Operator = QueryOperator.In, Values = values.ToList() });
        return this;
    }
    public FilterGroup And(Action<FilterGroup> build) => Nest(LogicalOperator.And, build);
    public FilterGroup Or(Action<FilterGroup> build) => Nest(LogicalOperator.Or, build);
    private FilterGroup Nest(LogicalOperator logic, Action<FilterGroup> build)
    {
        var group = new FilterGroup { Logic = logic };
        // The builder fills the child before it is added, and And or Or fixes its Logic. The
        // method returns the parent, so chained calls keep adding to the outer group.
        build(group);
        Groups.Add(group);
        return this;
    }
}

public sealed class AggregateClause
{
    [Description("The attribute to aggregate; null/empty is allowed for Count.")]
    public string? Attribute { get; set; }
    [Description("How the group's values are folded.")]
    public AggregateFunction Function { get; set; }
    [Description("Output column name in the result rows; empty derives one like 'avg_score'.")]
    public string Alias { get; set; } = "";

    /// <summary>
    /// An explicit alias wins; otherwise the name is the lower-cased function name, plus an
    /// underscore and the attribute when one is given. For example, Count with Attribute "Id" gives
    /// "count_id", and Count with no attribute gives "count".
    /// </summary>
    internal string EffectiveAlias =>
        Alias.Length > 0 ? Alias
            : (string.IsNullOrEmpty(Attribute) ? Function.ToString().ToLowerInvariant()
                                               : $"{Function.ToString().ToLowerInvariant()}_{Attribute!.ToLowerInvariant()}");
}

public sealed class OrderClause
{
    [Description("The attribute to order by.")]
    public string Attribute { get; set; } = "";
    [Description("True for descending.")]
    public bool Descending { get; set; }
}

public sealed class Query
{
    [Description("Name of the registered entity to query.")]
    public string Entity { get; set; } = "";
    [Description("The root filter, or null for all rows.")]
    public FilterGroup? Filter { get; set; }
    [Description("Attribute projection. Informational for the in-memory engine (whole objects are returned); remote executors may project.")]
    public List<string> Attributes { get; set; } = new();
    [Description("Attributes to group by. Any grouping (or aggregate) turns the result into QueryRow objects instead of the original entities.")]
    [JsonPropertyName("groupBy")]
    public List<string> Grouping { get; set; } = new();
    [Description("Aggregate output columns computed per group. With no groupBy, aggregates fold the whole matching set into one row.")]
    public List<AggregateClause> Aggregates { get; set; } = new();
    [Description("Ordering clauses applied in sequence. For grouped queries these resolve against the output columns (group keys and aliases).")]
    public List<OrderClause> Order { get; set; } = new();
    [Description("Maximum rows returned (after Skip); null for no cap.")]
    public int? Top { get; set; }
    [Description("Rows skipped before Top is applied (paging).")]
    public int? Skip { get; set; }

    /// <summary>
    /// Either grouping or aggregates alone makes this true, so a bare Count() with no GroupBy still
    /// yields QueryRow results. JsonIgnore keeps this derived flag out of the serialized form.
    /// </summary>
    [JsonIgnore]
    public bool IsGrouped => Grouping.Count > 0 || Aggregates.Count > 0;

    public static Query From(string entity) => new() { Entity = entity };
    public Query Select(params string[] attributes) { Attributes.AddRange(attributes); return this; }
    public Query Where(Action<FilterGroup> build)
    {
        // Repeated Where calls build into the same root group rather than replacing it, and that
        // root keeps its default Logic.
        Filter ??= new FilterGroup();
        build(Filter);
        return this;
    }
    public Query GroupBy(params string[] attributes) { Grouping.AddRange(attributes); return this; }
    public Query Aggregate(AggregateFunction function, string? attribute, string? alias = null)
    {
        Aggregates.Add(new AggregateClause { Function = function, Attribute = attribute, Alias = alias ?? "" });
        return this;
    }
    public Query Count(string alias = "count")
    {
        // Attribute stays null, so if an empty alias is passed, EffectiveAlias falls back to
        // "count".
        Aggregates.Add(new AggregateClause { Function = AggregateFunction.Count, Alias = alias });
        return this;
    }
    public Query OrderBy(string attribute, bool descending = false)
    {
        Order.Add(new OrderClause { Attribute = attribute, Descending = descending });
        return this;
    }
    public Query Take(int top) { Top = top; return this; }
    public Query Offset(int skip) { Skip = skip; return this; }
}
