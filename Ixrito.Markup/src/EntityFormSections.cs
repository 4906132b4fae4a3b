using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>
/// The entity main form laid out the Dynamics 365 / MDA way: a GRID of CARDS, each
/// card one concern, the grid placing those cards in three columns.
/// <see cref="FormLayout.Pattern"/> names the layout.
/// </summary>
public static class EntityFormSections
{
    /// <summary>
    /// Splits the entity's fields into cards in a fixed order: identity, details, relationships,
    /// then one card per embedded nested type. Reference fields always go to relationships,
    /// whatever their name. A card with no fields is left out, so an entity with no fields yields
    /// an empty list.
    /// </summary>
    public static IReadOnlyList<EntityFormSection> SectionsFor(EntityDocument entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var fields = EntityFormRules.FieldsFor(entity);
        var relationships = fields.Where(f => f.Kind == EntityFieldKind.Reference).ToList();
        var identity = fields.Where(f => f.Kind != EntityFieldKind.Reference && IsIdentity(f)).ToList();
        var details = fields.Where(f => f.Kind != EntityFieldKind.Reference && !IsIdentity(f)).ToList();

        // An entity with no name-like attribute still needs one card for its identity
        // slot: put the first writable field there rather than inventing an attribute.
        if (identity.Count == 0 && details.Count > 0)
        {
            // Prefer the first field that is not Produced. If every detail field is Produced, fall
            // back to the first one so the identity card is still filled.
            var moved = details.FindIndex(f => f.Kind != EntityFieldKind.Produced);
            if (moved < 0)
                moved = 0;
            identity.Add(details[moved]);
            details.RemoveAt(moved);
        }

        var sections = new List<EntityFormSection>();
        if (identity.Count > 0)
            sections.Add(new EntityFormSection("identity", "Identity", identity));
        if (details.Count > 0)
            sections.Add(new EntityFormSection("details", "Details", details));
        if (relationships.Count > 0)
            sections.Add(new EntityFormSection("relationships", "Relationships", relationships));

        // Nested types the entity embeds whole: one card per type.
        sections.AddRange(NestedSections(entity));

        return sections;
    }

    /// <summary>
    /// Yields one card per attribute whose type resolves to a nested schema. A nested type with no
    /// flat fields gets no card at all, even when it has deeper nested fields.
    /// </summary>
    static IEnumerable<EntityFormSection> NestedSections(EntityDocument entity)
    {
        foreach (var attribute in entity.Attributes)
        {
            var nested = EntityFormRules.NestedSchema(entity, attribute);
            if (nested is null)
                continue;

            var fields = new List<EntityFormField>();
            // Shared across the nested type's fields so FieldFor can keep control names distinct
            // within this one card.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A field of the nested type that names another supporting schema is deeper
            // nesting: it is counted and skipped.
            var nestedTypes = 0;
            foreach (var (name, type) in nested.Properties)
            {
                // Array types such as "Address[]" are matched by their element name, so a list of
                // a supporting schema counts as deeper nesting too.
                if (entity.SupportingSchemas.Any(s => string.Equals(s.Name, type.TrimEnd('[', ']'), StringComparison.OrdinalIgnoreCase)))
                {
                    nestedTypes++;
                    continue;
                }
                var attr = new EntityAttribute { Name = name, Type = type };
                fields.Add(EntityFormRules.FieldFor(attr, seen));
            }
            if (fields.Count == 0)
                continue;

            // Example: attribute "address" with 2 deeper nested fields gets the label for
            // "address" plus " (2 nested, not generated)".
            var title = EntityFormRules.LabelFor(attribute.Name)
                      + (nestedTypes > 0 ? $" ({nestedTypes} nested, not generated)" : "");
            yield return new EntityFormSection(attribute.Name, title, fields);
        }
    }

    static readonly string[] IdentityNames =
        ["name", "title", "label", "code", "number", "reference", "displayName"];

    /// <summary>
    /// A substring match, case-insensitive: "fileName", "postcode" and "accountNumber" all count as
    /// identity fields.
    /// </summary>
    static bool IsIdentity(EntityFormField field)
        => IdentityNames.Any(n => field.Attribute.Name.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The entity's main record form: one card per section in a grid, each field a
    /// label above a control bound to its attribute.
    /// </summary>
    public static FormDocument RecordFormFor(EntityDocument entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var sections = SectionsFor(entity);
        // Nested-type cards come last in the section list.
        var nestedFrom = sections.Count - NestedSections(entity).Count();

        // One form as a grid of CARDS — how Dynamics lays the entity form out.
        var root = new MarkupNode { Type = "Grid", Name = "root" };
        // Cards fill three columns per row: the column cycles 0, 1, 2, 0… and every third card
        // starts a new row.
        for (var i = 0; i < sections.Count; i++)
        {
            var section = sections[i];
            var card = new MarkupNode { Type = "Card", Name = section.Name };
            card.Properties["gridRow"] = Json(i / 3);
            card.Properties["gridColumn"] = Json(i % 3);

            var stack = new MarkupNode { Type = "StackPanel", Name = section.Name + "Fields" };
            stack.Properties["spacing"] = Json(8);
            stack.Properties["stretchCross"] = Json(true);

            var title = new MarkupNode { Type = "Label", Name = section.Name + "Title" };
            title.Properties["text"] = Json(section.Title);
            title.Properties["fontSize"] = Json(13);
            title.Properties["bold"] = Json(true);
            stack.Children.Add(title);

            foreach (var field in section.Fields)
            {
                var label = new MarkupNode { Type = "Label" };
                label.Properties["text"] = Json(field.Label);
                label.Properties["fontSize"] = Json(11.5);
                stack.Children.Add(label);

                var control = new MarkupNode { Type = field.ControlType, Name = field.ControlName };
                if (field.Placeholder is not null)
                    control.Properties["placeholder"] = Json(field.Placeholder);
                if (field.Items is not null)
                    control.Properties["items"] = Json(field.Items);
                // The control's value property is bound to the attribute by its name, under the
                // parent attribute for a nested-type card. Each field
                // gets two children in order, its label and then its control, after the card's
                // title.
                control.Bindings[field.ValueProperty] = i >= nestedFrom
                    ? section.Name + "." + field.Attribute.Name
                    : field.Attribute.Name;
                stack.Children.Add(control);
            }

            card.Children.Add(stack);
            root.Children.Add(card);
        }

        return new FormDocument
        {
            Entity = entity.Name,
            Root = root,
            Layout = new FormLayout { Pattern = "entity-main-form" },
        };
    }

    /// <summary>
    /// Property values are stored as JsonElement, so every literal goes through the serializer,
    /// including strings and the Items list.
    /// </summary>
    static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);
}
