using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// A component's declared input — the contract an instance fills. IxritoGen exposes each
/// as a property on the generated component class. <see cref="BindsTo" /> is a target
/// ("element.Property"): inputs are data the parent supplies.
/// <see cref="Type" /> names the input's shape; <see cref="Default" /> is applied to the
/// target when an instance is created. Both are optional, so a document that declares
/// neither still reads.
/// </summary>
public sealed class ComponentInput
{
    /// <summary>The input's name — camelCase; IxritoGen exposes it as a PascalCase property on the component class.</summary>
    [Description("The input's name — camelCase; IxritoGen exposes it as a PascalCase property on the component class.")]
    public string Name { get; set; } = "";

    /// <summary>The lens target as "elementName.PropertyName" (e.g. "titleLabel.Text").</summary>
    [Description("The lens target as \"elementName.PropertyName\" (e.g. \"titleLabel.Text\").")]
    public string BindsTo { get; set; } = "";

    /// <summary>
    /// The input's declared shape — a ParameterTypes name (e.g. "String", "CommandBar").
    /// Null takes the target property's type.
    /// </summary>
    [Description("The input's declared shape (a ParameterTypes name); null takes the target property's type.")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Type { get; set; }

    /// <summary>
    /// Optional value applied to the target when an instance is created, in the markup encoding
    /// of the target property's type.
    /// </summary>
    [Description("Optional value applied to the target when an instance is created, in the markup encoding of the target property's type.")]
    public JsonElement? Default { get; set; }

    /// <summary>Optional description shown in designers and generated docs.</summary>
    [Description("Optional description shown in designers and generated docs.")]
    public string? Description { get; set; }

    /// <summary>
    /// True for an input proposed off a factory-bound element
    /// (<see cref="ComponentContractRules.ImplicitInputs(FormDocument)" />), not one the
    /// document declares. Never written.
    /// </summary>
    [JsonIgnore]
    public bool Implicit { get; set; }
}
