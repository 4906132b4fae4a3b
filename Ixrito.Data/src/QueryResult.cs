/*
 * Carries what a query returns: a page of items, the total before paging and, for grouped queries,
 * the ordered column names. Grouped rows are QueryRow objects whose column lookups ignore case.
 * Their Number and Text helpers turn any stored value into a double or an invariant-culture
 * string.
 */
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;

namespace Ixrito.Data;

public sealed class QueryResult
{
    [Description("Matching row count before Top/Skip — for grouped queries, the group count.")]
    public int TotalCount { get; init; }
    [Description("The matching items (paging applied): the app's original objects, or QueryRow objects for grouped queries.")]
    public List<object> Items { get; init; } = new();
    [Description("The entity that was queried.")]
    public string Entity { get; init; } = "";
    [Description("Output column names of a grouped query (group keys then aggregate aliases, in order); empty for flat queries. UIs can build their columns from this.")]
    public List<string> Columns { get; init; } = new();
}

/// <summary>One output row of a grouped or aggregating query: group-key and aggregate columns.</summary>
public sealed class QueryRow
{
    private readonly Dictionary<string, object?> _values = new(StringComparer.OrdinalIgnoreCase);

    [Description("The value for a column (group key or aggregate alias); null for unknown names.")]
    public object? this[string column] => _values.GetValueOrDefault(column);
    [Description("The column names present on this row.")]
    public IReadOnlyCollection<string> Columns => _values.Keys;

    /// <summary>
    /// Setting a column again, under any casing, replaces the earlier value instead of adding a
    /// second column.
    /// </summary>
    internal void Set(string column, object? value) => _values[column] = value;

    public double Number(string column)
    {
        var value = this[column];
        // Missing columns, null values and values that cannot convert all read as 0, so a real
        // zero looks the same as an absent value.
        if (value is null) return 0;
        try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return 0; }
    }

    public string Text(string column) => this[column] switch
    {
        null => "",
        double number => number.ToString("0.##", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        var other => other.ToString() ?? ""
    };
}
