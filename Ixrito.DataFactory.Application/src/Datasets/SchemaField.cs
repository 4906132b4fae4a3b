namespace Ixrito.DataFactory.Application.Datasets;

/// <summary>
/// One node of a dataset's schema tree - a column or a nested
/// struct/array field, with its type, nullability, and child fields.
/// <see cref="HasChildren"/> is the only member in this record with
/// derived behaviour.
/// </summary>
/// <param name="Name">Field name.</param>
/// <param name="Type">Displayed type, for example <c>int</c> or
/// <c>struct</c>.</param>
/// <param name="Nullable">Whether the field allows nulls.</param>
/// <param name="Depth">Nesting depth - root columns are <c>0</c>,
/// children <c>1</c>, and so on - used to indent children under their
/// parent struct in the UI.</param>
/// <param name="Children">Nested child fields of this struct or array
/// field; empty for leaf fields.</param>
public sealed record SchemaField(string Name, string Type, bool Nullable, int Depth, IReadOnlyList<SchemaField> Children)
{
    /// <summary>Gets the field name.</summary>
    public string Name { get; init; } = Name;

    /// <summary>Gets the displayed type.</summary>
    public string Type { get; init; } = Type;

    /// <summary>Gets a value indicating whether the field allows
    /// nulls.</summary>
    public bool Nullable { get; init; } = Nullable;

    /// <summary>Gets the nesting depth - root columns are <c>0</c>,
    /// children <c>1</c>, and so on.</summary>
    public int Depth { get; init; } = Depth;

    /// <summary>Gets the nested child fields of this struct or array
    /// field; empty for leaf fields.</summary>
    public IReadOnlyList<SchemaField> Children { get; init; } = Children;

    /// <summary>Gets a value indicating whether this field has any
    /// nested children.</summary>
    public bool HasChildren => Children.Count > 0;
}
