namespace Ixrito.Markup;

/// <summary>
/// Derives a <see cref="FormProjection"/> from a form: the entity that matches the
/// screen the user drew.
///
/// <para>
/// A control that carries no value projects nothing and is <i>reported</i>: an
/// unnamed control, or a named control of a type this projection does not understand.
/// </para>
///
/// <para>
/// <b>Namings.</b> A control projects under the attribute name the form addressed it
/// by: either the control's own binding or, absent one, the control's name with its
/// <b>control-type suffix</b> dropped (<c>itemNameBox</c> → <c>itemName</c>). Two
/// controls that land on the same attribute keep the first and report the second.
/// </para>
/// </summary>
public static class FormEntityProjection
{
    /// <summary>
    /// Attribute types that a round trip through a form does not keep, mapped to the
    /// type they come back as.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RoundTripLosesType { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["currency"] = "number",
            ["id"] = "string",
            ["integer"] = "number",
            ["object"] = "string",
        };

    /// <summary>
    /// Maps a control type to the attribute type it projects. An empty result means the control is
    /// reported rather than projected, so a new value control needs an entry here before it can
    /// become a field.
    /// </summary>
    private static string AttributeType(string controlType) => controlType switch
    {
        "TextBox" or "TextArea" or "PasswordBox" or "SearchBox" => "string",
        "NumericUpDown" => "number",
        "CheckBox" or "ToggleSwitch" => "boolean",
        "DatePicker" => "datetime",
        "ComboBox" => "enum",
        _ => "", // a value-bearing control the projection does not yet understand
    };

    /// <summary>
    /// Projects under the entity name the form itself declares. A blank or whitespace-only name is
    /// rejected before any walk, so nothing partial comes back.
    /// </summary>
    public static FormProjection Project(FormDocument form)
    {
        ArgumentNullException.ThrowIfNull(form);
        if (string.IsNullOrWhiteSpace(form.Entity))
        {
            throw new ArgumentException(
                "The form names no entity. Set \"entity\" on the form (entities come first), or pass the name explicitly.",
                nameof(form));
        }

        return Project(form, form.Entity);
    }

    /// <summary>
    /// Projects under an explicitly given entity name. The name must not be blank, because the
    /// collection, the id and the id pattern are all derived from it.
    /// </summary>
    public static FormProjection Project(FormDocument form, string entityName)
    {
        ArgumentNullException.ThrowIfNull(form);
        if (string.IsNullOrWhiteSpace(entityName))
        {
            throw new ArgumentException("An entity needs a name; the collection and every endpoint id derive from it.", nameof(entityName));
        }

        var fields = new List<ProjectedField>();
        var skipped = new List<ProjectedSkip>();
        // The comparison ignores case, so "itemName" and "ItemName" claim the same attribute and
        // the second control is reported.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The walk is depth-first in document order, with a parent before its children. Under that
        // order, "first" in a duplicate attribute name means the earlier control in the document.
        foreach (var node in Walk(form.Root))
        {
            // An unnamed control is reported even when it is a value control. Containers and
            // labels with no name also land in the skipped list.
            if (string.IsNullOrEmpty(node.Name))
            {
                skipped.Add(new ProjectedSkip(node.Type, "no name — presentation, not a field"));
                continue;
            }

            var type = AttributeType(node.Type);
            if (type.Length == 0)
            {
                skipped.Add(new ProjectedSkip(node.Type, $"'{node.Name}' is named but {node.Type} carries no value this projection understands"));
                continue;
            }

            // The author's explicit binding wins: a control that carries a non-empty binding
            // names its own attribute.
            var attributeName = node.Bindings.Values.FirstOrDefault(v => v.Length > 0)
                ?? AttributeName(node.Name, node.Type);
            // A duplicate attribute name is reported, not overwritten. The earlier control keeps
            // its field.
            if (!taken.Add(attributeName))
            {
                skipped.Add(new ProjectedSkip(node.Type, $"'{node.Name}' projects onto '{attributeName}', which another control already claimed"));
                continue;
            }

            fields.Add(new ProjectedField(
                node.Name,
                node.Type,
                new EntityAttribute { Name = attributeName, Type = type }));
        }

        // "_id" is always the first attribute, ahead of the projected fields. A control projecting
        // onto "_id" is not screened out here.
        var entity = new EntityDocument
        {
            Name = entityName,
            Id = EntityRules.IdFor(entityName),
            Collection = EntityRules.CollectionFor(entityName),
            IdPattern = EntityRules.IdPatternFor(entityName),
            Attributes =
            [
                new EntityAttribute { Name = "_id", Type = "id", Required = true, Origin = EntityAttributeOrigin.Produced, Note = "generated" },
                .. fields.Select(f => f.Attribute),
            ],
        };

        // Every node in the tree either becomes a field or shows up in the skipped list.
        return new FormProjection(entity, fields, skipped);
    }

    /// <summary>
    /// Drops the control-type suffix from the control's name to recover the attribute
    /// name. A name without the suffix, or one that is nothing but the suffix, stays
    /// as it is.
    /// </summary>
    private static string AttributeName(string controlName, string controlType)
    {
        var suffix = SuffixFor(controlType);
        if (suffix.Length == 0 || !controlName.EndsWith(suffix, StringComparison.Ordinal))
        {
            return controlName;
        }

        // Example: "itemNameBox" with the "Box" suffix gives "itemName". A control named just
        // "Box" stays "Box", because stripping would leave an empty attribute name.
        var stripped = controlName[..^suffix.Length];
        return stripped.Length > 0 ? stripped : controlName;
    }

    /// <summary>
    /// The name suffix the form convention gives each control type.
    /// </summary>
    private static string SuffixFor(string controlType) => controlType switch
    {
        "TextBox" or "TextArea" or "NumericUpDown" or "PasswordBox" or "SearchBox" => "Box",
        "CheckBox" or "ToggleSwitch" => "Check",
        "DatePicker" => "Picker",
        "ComboBox" => "Combo",
        "LookupBox" => "Lookup",
        _ => "",
    };

    /// <summary>
    /// The walk is lazy and recursive, so very deep nesting grows the call stack one frame per
    /// level.
    /// </summary>
    private static IEnumerable<MarkupNode> Walk(MarkupNode node)
    {
        yield return node;
        foreach (var child in node.Children)
        {
            foreach (var descendant in Walk(child))
            {
                yield return descendant;
            }
        }
    }
}
