using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Markup;

/// <summary>
/// A component's declared OUTPUT — a live read-only lens off one of its elements.
/// IxritoGen exposes each as a get-only property on the component class. Pair of
/// <see cref="ComponentInput" />.
/// </summary>
public sealed class ComponentOutput
{
    /// <summary>The output's name — camelCase; IxritoGen exposes it as a PascalCase get-only property.</summary>
    [Description("The output's name — camelCase; IxritoGen exposes it as a PascalCase get-only property.")]
    public string Name { get; set; } = "";

    /// <summary>The lens source as "elementName.PropertyName" (e.g. "root.IsCompact").</summary>
    [Description("The lens source as \"elementName.PropertyName\" (e.g. \"root.IsCompact\").")]
    public string ReadsFrom { get; set; } = "";

    /// <summary>
    /// The output's declared shape. Null takes the SOURCE property's type — the common case:
    /// a lens usually surfaces a property as-is. Declared when the shape is not the
    /// property's own.
    /// </summary>
    [Description("The output's declared shape (a ParameterTypes name); null takes the source property's type.")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Type { get; set; }

    /// <summary>Optional description shown in designers and generated docs.</summary>
    [Description("Optional description shown in designers and generated docs.")]
    public string? Description { get; set; }

    /// <summary>
    /// LEGACY (v1): an event source. A v2 document carries its events in
    /// <see cref="FormDocument.Events" /> and this is null; a v1 document's outputs
    /// hold the sources and are converted on read (<see cref="ComponentContractRules.Migrate" />). Never written.
    /// </summary>
    [Description("LEGACY (v1): an event source. Migrated to events[] on read; never written.")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RaisedBy { get; set; }
}

/// <summary>
/// A component's declared EVENT — consumer-hookable notification that something happened
/// inside an element ("OkButton.Clicked"). IxritoGen exposes each as an event on the
/// generated class. Events live apart from <see cref="ComponentOutput" /> because VALUES are
/// states and NOTIFICATIONS are acts, with no continuous value to lens.
/// </summary>
public sealed class ComponentEvent
{
    /// <summary>The event's name — camelCase; IxritoGen exposes it as a PascalCase event on the component class.</summary>
    [Description("The event's name — camelCase; IxritoGen exposes it as a PascalCase event on the component class.")]
    public string Name { get; set; } = "";

    /// <summary>The source as "elementName.EventName" (e.g. "openButton.Clicked").</summary>
    [Description("The source as \"elementName.EventName\" (e.g. \"openButton.Clicked\").")]
    public string RaisedBy { get; set; } = "";

    /// <summary>Optional description shown in designers and generated docs.</summary>
    [Description("Optional description shown in designers and generated docs.")]
    public string? Description { get; set; }
}

public static class ComponentContractRules
{
    public const string BadEventSourceCode = "bad-event-source";

    /// <summary>The original defect identifier, kept as an alias.</summary>
    /// <remarks>
    /// An output and an event were once checked by one rule. The lens now carries the
    /// distinct <see cref="BadOutputTargetCode" />; this constant keeps the old value so
    /// anything keyed off the identifier still matches.
    /// </remarks>
    public const string BadOutputSourceCode = "bad-event-source";

    /// <summary>The output half's own identifier (see <see cref="BadOutputSourceCode" />).</summary>
    public const string BadOutputTargetCode = "bad-output-target";

    /// <summary>
    /// Input declarations the document omitted: every named element whose type is a
    /// factory-bound placeholder (<see cref="ImplicitTypes" />) is proposed as an implicit
    /// input. Name = the element's name; shape = the element type's
    /// <see cref="ImplicitTypes" /> entry. An explicit declaration under the same name
    /// outranks the implicit one.
    /// </summary>
    public static IReadOnlyList<ComponentInput> ImplicitInputs(FormDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Seeding with the declared names lets declared.Add below refuse any element already
        // declared, so an explicit input outranks the implicit one.
        var declared = (document.Inputs ?? []).Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var proposed = new List<ComponentInput>();
        // Walk is depth-first, parent before children, so proposals follow document order.
        foreach (var node in Walk(document.Root))
        {
            var name = node.Name;
            // Unnamed elements are skipped, since the input name and its BindsTo target come from
            // the element name.
            if (name is { Length: > 0 }
                && ImplicitTypes.TryGetValue(node.Type, out var shape)
                && declared.Add(name))
                proposed.Add(Implicit(name, node.Type, shape));
        }
        return proposed;
    }

    /// <summary>
    /// The same judgment for the RUNTIME tree: the built elements by name, judged by their
    /// type name against <see cref="ImplicitTypes" />.
    /// </summary>
    public static IReadOnlyList<ComponentInput> ImplicitInputs(IReadOnlyDictionary<string, UiElement> named,
        IEnumerable<ComponentInput>? declaredInputs)
    {
        ArgumentNullException.ThrowIfNull(named);
        var declared = (declaredInputs ?? []).Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var proposed = new List<ComponentInput>();
        foreach (var (name, item) in named)
        {
            // The runtime check keys on the short type name, matched case-sensitively against
            // ImplicitTypes; a subclass with a different name is not proposed.
            var type = item.GetType().Name;
            if (ImplicitTypes.TryGetValue(type, out var shape) && declared.Add(name))
                proposed.Add(Implicit(name, type, shape));
        }
        return proposed;
    }

    /// <summary>
    /// For a StatusBadge named "badge", this yields Name "badge", BindsTo "badge.Current", Type
    /// "Status".
    /// </summary>
    private static ComponentInput Implicit(string name, string controlType, (string Name, string Property) shape)
        => new()
        {
            Name = name, BindsTo = name + "." + shape.Property, Type = shape.Name, Implicit = true,
            Description = "implicit — a " + controlType + " is a placeholder: the host passes a "
                          + shape.Name + " into it"
        };

    /// <summary>
    /// Converts a v1 document's <see cref="FormDocument.Outputs" /> that name an event
    /// source ("OkButton.Clicked") into <see cref="FormDocument.Events" />.
    /// Idempotent: once migrated the outputs are value lenses and the events list is
    /// populated, so a second pass finds nothing to move.
    /// </summary>
    public static void Migrate(FormDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var outputs = document.Outputs;
        if (outputs is null || outputs.Count == 0) return;

        // Only outputs carrying a non-blank RaisedBy move; value lenses stay, which is why a
        // second pass finds nothing.
        var moved = outputs.Where(o => !string.IsNullOrWhiteSpace(o.RaisedBy)).ToList();
        if (moved.Count == 0) return;

        // Created only when something moves, so a document with no legacy outputs keeps a null
        // events list.
        document.Events ??= [];
        foreach (var output in moved)
        {
            // Removing while iterating is sound because the loop runs over the copied list, not
            // the live outputs.
            outputs.Remove(output);
            // An event already declared under the same name, ignoring case, wins; the legacy
            // output is still removed, so its source is dropped rather than duplicated.
            if (!document.Events.Any(e =>
                    string.Equals(e.Name, output.Name, StringComparison.OrdinalIgnoreCase)))
                document.Events.Add(new ComponentEvent
                {
                    Name = output.Name,
                    RaisedBy = output.RaisedBy!,
                    Description = output.Description
                });
        }
        // An outputs list emptied by migration becomes null; with no outputs left, none are
        // written back.
        if (outputs.Count == 0) document.Outputs = null;
    }

    /// <summary>
    /// Validates both <see cref="FormDocument.Events" /> and
    /// <see cref="FormDocument.Outputs" /> against a component's
    /// <c>element name → UiElement</c> map: an event must name a public event of its
    /// element, an output a public property.
    /// </summary>
    public static IReadOnlyList<(string Code, string Message)> Problems(
        FormDocument document, IReadOnlyDictionary<string, UiElement> named)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(named);

        var problems = new List<(string, string)>();

        foreach (var ev in document.Events ?? [])
        {
            var (name, member) = Split(ev.RaisedBy);
            // Split returns no name for a blank reference, one without a dot, or one with the dot
            // first or last; those are reported as missing a source.
            if (name is null) { problems.Add((BadEventSourceCode, "event '" + ev.Name + "' has no source — expected \"elementName.EventName\"")); continue; }
            if (!named.TryGetValue(name, out var control))
            {
                problems.Add((BadEventSourceCode, $"event '{ev.Name}' is raised by '{ev.RaisedBy}', and this component has no element '{name}'"));
                continue;
            }
            // Member lookup ignores case, so "openButton.clicked" matches a Clicked event; only
            // public instance events count.
            if (control.GetType().GetEvent(member!, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is null)
                problems.Add((BadEventSourceCode, $"event '{ev.Name}' is raised by '{ev.RaisedBy}', and {control.GetType().Name} has no event '{member}'"));
        }

        foreach (var output in document.Outputs ?? [])
        {
            var (name, property) = Split(output.ReadsFrom);
            if (name is null) { problems.Add((BadOutputTargetCode, "output '" + output.Name + "' has no lens — expected \"elementName.PropertyName\"")); continue; }
            if (!named.TryGetValue(name, out var control))
            {
                problems.Add((BadOutputTargetCode, $"output '{output.Name}' reads '{output.ReadsFrom}', and this component has no element '{name}'"));
                continue;
            }
            // Same rule for outputs: a public instance property, any case; an event of that name
            // does not satisfy it.
            if (control.GetType().GetProperty(property!, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is null)
                problems.Add((BadOutputTargetCode, $"output '{output.Name}' reads '{output.ReadsFrom}', and {control.GetType().Name} has no property '{property}'"));
        }

        return problems;
    }

    private static (string? Name, string? Member) Split(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return (null, null);
        var dot = reference.IndexOf('.');
        // Splits at the first dot, so "a.b.c" gives element "a" and member "b.c", which no plain
        // member lookup matches.
        return dot > 0 && dot < reference.Length - 1
            ? (reference[..dot], reference[(dot + 1)..])
            : (null, null);
    }

    internal static IEnumerable<MarkupNode> Walk(MarkupNode? node)
    {
        // A null root yields nothing, so a document with no root proposes no inputs.
        if (node is null) yield break;
        yield return node;
        foreach (var child in node.Children)
        foreach (var descendant in Walk(child))
            yield return descendant;
    }

    /// <summary>
    /// Factory-bound element types mapped to what they are fed: the input shape the host
    /// passes and the element property it binds to. Used by
    /// <see cref="ImplicitInputs(FormDocument)" /> to propose implicit inputs.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Name, string Property)> ImplicitTypes { get; } =
        new Dictionary<string, (string Name, string Property)>(StringComparer.Ordinal)
        {
            // The Name is the input's shape; the Property is the control's own input, the thing bound to it.
            ["CommandBar"] = ("CommandBar", "PrimaryItems"),
            ["StatusBadge"] = ("Status", "Current"),
            ["Breadcrumb"] = ("Breadcrumb", "Items")
        };
}
