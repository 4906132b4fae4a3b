using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Markup;

/// <summary>
/// One element of a form document: its control type, an optional name the form finds it by, its
/// property values as raw JSON, its bindings (property → entity attribute) and its children.
/// Read and written by <see cref="MarkupNodeConverter"/>.
/// </summary>
[JsonConverter(typeof(MarkupNodeConverter))]
public sealed class MarkupNode
{
    /// <summary>The control type name the <see cref="ControlRegistry"/> builds.</summary>
    public string Type { get; set; } = "";

    /// <summary>The element's name in the form's name table; null for an unnamed element.</summary>
    public string? Name { get; set; }

    /// <summary>Property name → value in the markup encoding (<see cref="PropertyValues"/>).</summary>
    public Dictionary<string, JsonElement> Properties { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Property name → the entity attribute it is bound to.</summary>
    public Dictionary<string, string> Bindings { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The child elements, in document order.</summary>
    public List<MarkupNode> Children { get; set; } = [];
}
