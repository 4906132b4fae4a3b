namespace Ixrito.Markup;

/// <summary>
/// One schema (data class) in a connector — what IxritoGen emits as a model class, with one
/// property per JSON member.
/// </summary>
public sealed class ConnectorSchema
{
    /// <summary>Schema/class name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Property name → type (string/integer/number/boolean/array/object or another schema).</summary>
    public Dictionary<string, string> Properties { get; set; } = new();
}
