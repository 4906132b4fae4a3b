namespace Ixrito.Data;

/// <summary>A group-aggregate function (T-SQL <c>COUNT</c>/<c>SUM</c>/<c>AVG</c>/<c>MIN</c>/<c>MAX</c>).</summary>
public enum AggregateFunction { Count, Sum, Average, Min, Max }
