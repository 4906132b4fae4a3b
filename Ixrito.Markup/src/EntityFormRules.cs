using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Ixrito.Markup
{
    /// <summary>
    /// A typed entity's creation card: entity plus api in, form out. Rules here, generation stays
    /// the caller's (CLI, test), and conventions live in one place. Everything derives from the
    /// entity (name → controls and handlers) and its schema (type → control, enum values → items);
    /// nothing hand-kept. Nested schemas and plain arrays are skipped and noted. Any type that isn't
    /// a known scalar gets a lookup, its rows loaded from the referenced collection when the form loads.
    /// </summary>
    public static class EntityFormRules
    {
        /// <summary>Fixed row height, px — label and control line up across the grid.</summary>
        internal const int FieldRowHeight = 38;

        /// <summary>A line-items grid's row height.</summary>
        internal const int LinesRowHeight = 160;

        internal const string SectionReason = "section";

        // Every chrome node's name below is reserved: a field with one of these names would
        // collide with a chrome control, so FieldsFor seeds the used-name set with them.
        private static readonly string[] ChromeNames =
            ["titleLabel", "fieldsGrid", "saveButton", "savedLabel", "statusLabel"];

        // Schema `type` values that map to a plain control. Any other type is taken as a
        // reference and gets a lookup.
        private static readonly string[] Scalars =
            ["string", "integer", "number", "boolean", "datetime", "currency", "enum", "id",
             "object"];

        /// <summary>The default form's name — slug + "-form" (sales-office → sales-office-form).</summary>
        public static string DefaultFormName(EntityDocument entity)
            => EntityRules.SlugFor(entity.Name) + "-form";

        /// <summary>The entity's save action's name — "Save" plus the entity's name in PascalCase (Sales Office → SaveSalesOffice).</summary>
        public static string SaveActionName(EntityDocument entity)
        {
            var name = new string(entity.Name.Where(char.IsLetterOrDigit).ToArray());
            // Guarantees a leading letter for the action name: "3D Print" becomes
            // SaveEntity3DPrint, and a name with no letters or digits becomes SaveEntity.
            if (name.Length == 0 || char.IsDigit(name[0])) name = "Entity" + name;
            return "Save" + char.ToUpperInvariant(name[0]) + name[1..];
        }

        /// <summary>"officeId" → "Office id", "CurrentEmployeeId" → "Current employee id", "hireDate" → "Hire date".</summary>
        public static string LabelFor(string attribute)
        {
            if (attribute.Length == 0) return attribute;
            var words = new List<string>();
            var current = new StringBuilder();
            for (var i = 0; i < attribute.Length; i++)
            {
                var ch = attribute[i];
                if (!char.IsLetterOrDigit(ch)) // separators — underscores, punctuation, spaces (city_or_town still splits)
                {
                    if (current.Length > 0) { words.Add(current.ToString()); current.Clear(); }
                    continue;
                }
                // a capital starts a new word — unless it's the rest of an acronym run
                // (XML in XMLParser: the middle capital isn't its own word)
                if (char.IsUpper(ch) && current.Length > 0
                    && (!char.IsUpper(attribute[i - 1]) || (i + 1 < attribute.Length && char.IsLower(attribute[i + 1])))) { words.Add(current.ToString()); current.Clear(); }
                current.Append(char.ToLowerInvariant(ch));
            }
            if (current.Length > 0) words.Add(current.ToString());
            // A name made only of separators is returned unchanged rather than as an empty label.
            if (words.Count == 0) return attribute; // all separators — nothing to label
            var label = string.Join(' ', words);
            return char.ToUpperInvariant(label[0]) + label[1..];
        }

        /// <summary>One field per schema attribute the form can bind to a new entity — deprecated and generated ones left out (<see cref="SkippedFor"/> says why each was). The attribute decides the kind and the control (type → control); the name decides the control's own (officeId → officeIdLookup). A reserved chrome name (<see cref="ChromeNames"/>) gets a numbered control name instead.</summary>
        public static IReadOnlyList<EntityFormField> FieldsFor(EntityDocument entity)
        {
            var fields = new List<EntityFormField>();
            // Comparison ignores case, so OfficeId and officeId count as the same name.
            var used = new HashSet<string>(ChromeNames, StringComparer.OrdinalIgnoreCase);
            foreach (var attribute in entity.Attributes)
                if (SkipReason(entity, attribute) == null)
                    fields.Add(FieldFor(attribute, used, lines: LineSchema(entity, attribute) != null));
            return fields;
        }

        /// <summary>The one place the type→control mapping lives. <c>lines</c> marks a line-items schema, shown as a grid. Deprecated and generated attributes aren't its problem — the caller filters those out itself.</summary>
        internal static EntityFormField FieldFor(EntityAttribute attribute, HashSet<string> used, bool lines = false)
        {
            EntityFieldKind kind;
            string controlType, valueProperty, suffix;
            // Produced attributes and line-items arrays bypass Shape, because their types would
            // otherwise fall through to a lookup (an array type like Lines[] is not a scalar).
            if (!lines && attribute.Origin is not EntityAttributeOrigin.Produced)
                (kind, controlType, valueProperty, suffix) = Shape(attribute);
            else
            {
                kind = lines ? EntityFieldKind.Lines : EntityFieldKind.Produced;
                (controlType, valueProperty, suffix) = lines ? ("LineGrid", "Rows", "Grid") : ("TextBlock", "Text", "Value");
            }
            var enumItems = kind == EntityFieldKind.Enum ? EnumValues(attribute) : null;
            // Enum is checked after Shape so the fallback also rewrites control, value property
            // and suffix together; changing only the kind would leave a ComboBox bound as text.
            if (kind == EntityFieldKind.Enum && enumItems == null) // a key nobody declared values for degrades to plain text
                (kind, controlType, valueProperty, suffix) = (EntityFieldKind.Text, "TextBox", "Text", "Box");
            return new EntityFormField(
                attribute, kind, controlType,
                ControlName(attribute.Name, suffix, used), LabelFor(attribute.Name),
                valueProperty,
                // a lookup's placeholder names what to pick
                kind == EntityFieldKind.Reference
                    ? ("aeiouAEIOU".Contains(attribute.Type[0]) ? "Pick an " : "Pick a ") + attribute.Type + "…"
                    : null,
                // the note's values, in their written order
                enumItems);
        }

        /// <summary>Every skipped attribute with its reason — deprecated, generated, array, nested object. Nested sections aren't listed.</summary>
        public static IReadOnlyList<EntityFormSkip> SkippedFor(EntityDocument entity)
            => [
                .. from a in entity.Attributes
                   let reason = SkipReason(entity, a)
                   where reason != null && reason != SectionReason
                   select new EntityFormSkip(a, reason),
            ];

        /// <summary>One line of provenance for the demo window: where its default layout came from, and what didn't make it in.</summary>
        public static string BindingNote(EntityDocument entity)
        {
            // _id is always skipped as generated, so it is left out of the note.
            var skips = SkippedFor(entity).Where(s => s.Attribute.Name != "_id").ToList(); // generated — nothing to say to a developer
            var note = "generated from " + entity.Name + "'s Default schema";
            return skips.Count == 0 ? note
                : (note + " · skipped: " + string.Join(", ", skips.Select(s => s.Attribute.Name + " (" + s.Reason + ")")));
        }

        /// <summary>The entity's creation card — one EntityDocument plus a ConnectorDocument in, FormDocument out over this entity's POST endpoint.</summary>
        public static FormDocument FormFor(EntityDocument entity, ConnectorDocument api)
        {
            var postId = EntityRules.EndpointIdFor(entity, "POST");
            // The endpoint id is derived from the entity, so the connector must have been built
            // over the same entity set or this throws.
            var post = api.Endpoints.FirstOrDefault(e => e.Id == postId)
                       ?? throw new InvalidOperationException($"The connector has no POST endpoint for {entity.Name} ({postId}) — pass EntityRules.SystemConnector over the same entities.");
            var fields = FieldsFor(entity);
            var grid = new MarkupNode { Type = "Grid", Name = "fieldsGrid" };
            grid.Properties["columns"] = Json(new[] { "160", "*" });
            var rows = fields.Select(f => f.Kind == EntityFieldKind.Lines ? LinesRowHeight : FieldRowHeight).ToArray();
            grid.Properties["rows"] = Json(rows.Select(h => h.ToString(CultureInfo.InvariantCulture)).ToArray());
            grid.Properties["rowSpacing"] = Json(12);
            // Grid height is the row heights plus 12 px spacing between rows, not after the last:
            // two text fields and one lines grid give 38 + 38 + 160 + 2 × 12 = 260. An entity with
            // no fields gives 0, since Max keeps the gap count from going negative.
            grid.Properties["bounds"] = Json($"0,0,0,{rows.Sum() + 12 * Math.Max(0, fields.Count - 1)}");
            for (var i = 0; i < fields.Count; i++)
            {
                var f = fields[i];
                var label = new MarkupNode { Type = "Label" };
                label.Properties["text"] = Json(f.Label);
                label.Properties["gridRow"] = Json(i);
                label.Properties["gridColumn"] = Json(0);
                grid.Children.Add(label);
                var control = new MarkupNode { Type = f.ControlType, Name = f.ControlName };
                control.Properties["gridRow"] = Json(i);
                control.Properties["gridColumn"] = Json(1);
                if (f.Placeholder != null) // a control's hint about the value
                    control.Properties["placeholder"] = Json(f.Placeholder);
                if (f.Items != null)
                    control.Properties["items"] = Json(f.Items); // declaration order, not alphabetical
                if (f.Kind is EntityFieldKind.Number or EntityFieldKind.Currency)
                    control.Properties["maximum"] = Json(999999999); // ~one billion
                if (f.Kind == EntityFieldKind.Currency)
                    control.Properties["decimals"] = Json(2); // money shows cents; saved value is the plain decimal
                if (f.Kind == EntityFieldKind.Produced)
                    control.Properties["selectable"] = Json(true); // a produced value can be read back and copied
                if (f.Kind == EntityFieldKind.Lines && LineSchema(entity, f.Attribute) is { } lineSchema)
                {
                    // sized here, not by the control's default: a line of inputs reads as a row
                    control.Properties["bounds"] = Json($"0,0,0,{LinesRowHeight}");
                    foreach (var (propertyName, propertyType) in lineSchema.Properties)
                    {
                        // Each column reuses the same type-to-control mapping as top-level fields,
                        // so a reference-typed property becomes a LookupBox column; the kind and
                        // value property are not needed for a column.
                        var (_, childType, _, _) = Shape(new EntityAttribute { Name = propertyName, Type = propertyType });
                        var column = new MarkupNode { Type = childType, Name = propertyName };
                        column.Properties["header"] = Json(LabelFor(propertyName));
                        if (childType == "NumericUpDown")
                        {
                            column.Properties["width"] = Json(110); // a numeric cell reads as its value
                            column.Properties["maximum"] = Json(999999999);
                            if (string.Equals(propertyType, "currency", StringComparison.OrdinalIgnoreCase))
                                column.Properties["decimals"] = Json(2);
                        }
                        control.Children.Add(column);
                    }
                }
                grid.Children.Add(control);
            }
            var root = new MarkupNode { Type = "StackPanel" };
            root.Properties["spacing"] = Json(16);
            root.Properties["padding"] = Json(24);
            root.Properties["autoSize"] = Json(true);
            root.Properties["stretchCross"] = Json(true);
            root.Properties["cornerRadius"] = Json(10);
            root.Properties["bounds"] = Json("0,0,420,0");
            root.Properties["horizontalAlignment"] = Json("center");
            root.Properties["verticalAlignment"] = Json("center");
            root.Children.Add(Chrome("Label", "titleLabel",
                [("text", Json("New " + entity.Name)), ("fontSize", Json(20)), ("bounds", Json("0,0,0,28"))]));
            root.Children.Add(grid);
            root.Children.Add(Chrome("Button", "saveButton",
                [("text", Json("Save")), ("bounds", Json("0,0,0,38"))]));
            root.Children.Add(Chrome("Label", "savedLabel",
                [("text", Json("")), ("fontSize", Json(12)), ("bounds", Json("0,0,0,18"))]));
            root.Children.Add(Chrome("Label", "statusLabel",
                [("text", Json("Ready")), ("fontSize", Json(12)), ("bounds", Json("0,0,0,18"))]));

            // the logic leg: field controls → body parameters (by parameter name), save outputs
            // → the status labels.
            var save = new FormAction { Name = SaveActionName(entity) };
            ConnectorBinding.Bind(save, api, post);
            // Every non-produced field, lines grids included, binds to a body parameter named
            // after its attribute, read from the control's value property (e.g.
            // officeIdLookup.SelectedId).
            foreach (var field in fields.Where(f => f.Kind != EntityFieldKind.Produced)) // produced values come back from the API; nobody types them
                save.Inputs["body." + field.Attribute.Name] = field.ControlName + "." + field.ValueProperty;
            // The created record's _id goes to savedLabel and any error text to statusLabel, so
            // both chrome labels must keep these names.
            save.Outputs["savedLabel.Text"] = "_id";
            save.Outputs["statusLabel.Text"] = "$error";

            var logic = new FormLogic
            {
                Connectors = { api.Name },
                Events =
                {
                    new FormEvent { Control = "saveButton", Event = "Clicked", Action = save.Name },
                },
                Actions = { save },
            };

            // each lookup loads its rows from the referenced collection when the form loads
            foreach (var field in fields.Where(f => f.Kind == EntityFieldKind.Reference))
            {
                var loadAction = new FormAction { Name = LoadActionName(field), Kind = "runQuery" };
                loadAction.Args["entity"] = EntityRules.CollectionFor(field.Attribute.Type);
                loadAction.Args["into"] = field.ControlName + ".Rows";
                logic.Actions.Add(loadAction);
                // An empty control name ties the event to the form itself rather than to one of
                // its controls.
                logic.Events.Add(new FormEvent { Control = "", Event = "Load", Action = loadAction.Name });
            }

            return new FormDocument
            {
                Entity = entity.Name,
                Root = root,
                Logic = logic,
            };
        }

        // null = becomes a field; otherwise why not (shown per entity, not an error)
        private static string? SkipReason(EntityDocument entity, EntityAttribute attribute)
        {
            if (attribute.Deprecated) return "deprecated";
            if (attribute.Name == "_id") return "generated";
            // Produced attributes are kept ahead of the array and object rules, so a produced
            // array or object still shows as read-only text.
            if (attribute.Origin is EntityAttributeOrigin.Produced) return null; // what the API returned, shown read-only
            // Must come before the "[]" check below, otherwise a line-items array would be
            // reported as a plain array skip.
            if (LineSchema(entity, attribute) != null) return null; // a line item's array becomes a grid, not a skip
            if (attribute.Type.EndsWith("[]", StringComparison.Ordinal)) return "array"; // every other array shape
            if (attribute.Type == "object") return "nested object"; // unknown shape
            // Checked after the array and object rules, so only a direct reference to a supporting
            // schema is a section; SkippedFor hides this reason, and FieldsFor still drops the
            // attribute.
            if (NestedSchema(entity, attribute) != null) return SectionReason; // supporting schema (e.g. ContactInfo) — a nested group
            // Anything else, including unknown type names, becomes a field, and Shape turns
            // non-scalar types into lookups loading from that type's collection.
            return null; // trailing-Id foreign keys included — they become lookups
        }

        // an entity-local supporting schema an attribute refers to directly (not as an array) —
        // a nested group of fields.
        internal static ConnectorSchema? NestedSchema(EntityDocument entity, EntityAttribute attribute)
            => attribute.Type.EndsWith("[]", StringComparison.Ordinal) ? null
                : entity.SupportingSchemas.FirstOrDefault(s => string.Equals(s.Name, attribute.Type, StringComparison.OrdinalIgnoreCase));

        // an enum's choices live in the attribute's note, `·`-joined.
        // null: fewer than two values (one value isn't a choice) — the caller falls back to plain text.
        private static IReadOnlyList<string>? EnumValues(EntityAttribute attribute)
        {
            // Empty and whitespace-only entries are dropped, so "a · · b" yields two values; a
            // null note yields none.
            var values = (attribute.Note ?? "").Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A single value is not a choice, so the caller shows plain text instead.
            return values.Length > 1 ? values : null;
        }

        // an entity-local supporting schema that's a LINE ITEM: `Things[]` where `Thing` is one
        // of the entity's supporting schemas — a grid with one column per property.
        internal static ConnectorSchema? LineSchema(EntityDocument entity, EntityAttribute attribute)
        {
            if (!attribute.Type.EndsWith("[]", StringComparison.Ordinal)) return null;
            // Strips the trailing "[]" to get the element schema's name, matched
            // case-insensitively.
            var element = attribute.Type[..^2];
            return entity.SupportingSchemas.FirstOrDefault(s => string.Equals(s.Name, element, StringComparison.OrdinalIgnoreCase));
        }

        // type → kind, control, value property and control-name suffix;
        // scalars without a match of their own → TextBox, anything else → lookup
        private static (EntityFieldKind Kind, string ControlType, string ValueProperty, string NameSuffix) Shape(EntityAttribute attribute)
            => attribute.Type switch
            {
                "number" or "integer"      => (EntityFieldKind.Number,    "NumericUpDown", "Value", "Box"),
                "currency"                 => (EntityFieldKind.Currency,  "NumericUpDown", "Value", "Box"),
                "boolean"                  => (EntityFieldKind.Boolean,   "CheckBox", "IsChecked", "Check"),
                "datetime"                 => (EntityFieldKind.Date,      "DatePicker", "SelectedDate", "Picker"),
                "enum"                     => (EntityFieldKind.Enum,      "ComboBox", "SelectedItem", "Combo"),
                "string" or "id"           => (EntityFieldKind.Text,      "TextBox", "Text", "Box"),
                var type when Scalars.Contains(type) => (EntityFieldKind.Text, "TextBox", "Text", "Box"),
                _                          => (EntityFieldKind.Reference, "LookupBox", "SelectedId", "Lookup"),
            };

        // a lookup's load action's name, derived from its control's
        public static string LoadActionName(EntityFormField field)
            => "Load" + char.ToUpperInvariant(field.ControlName[0]) + field.ControlName[1..] + "Options";

        private static string ControlName(string attribute, string suffix, HashSet<string> used)
        {
            var baseName = new StringBuilder();
            var upper = false;
            foreach (var ch in attribute)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_') { upper = baseName.Length > 0; continue; }
                baseName.Append(upper ? char.ToUpperInvariant(ch) : ch);
                upper = false;
            }
            // Control names must start with a letter; "2nd" becomes field2ndBox.
            if (baseName.Length == 0 || char.IsDigit(baseName[0])) baseName.Insert(0, "field");
            // Camel case: the first character is lowered and the suffix appended, so "Office id"
            // yields officeIdBox.
            var name = char.ToLowerInvariant(baseName[0]) + baseName.ToString(1, baseName.Length - 1) + suffix;
            var candidate = name;
            // A taken name gets a counter from 2 upward until the set accepts it, so a field named
            // titleLabel becomes titleLabel2-style names rather than clashing with chrome; used is
            // shared across one form's fields, so two attributes that normalise alike (office_id
            // and officeId) also get distinct names.
            for (var n = 2; !used.Add(candidate); n++) candidate = name + n;
            return candidate;
        }

        private static MarkupNode Chrome(string type, string name,
            params (string Name, JsonElement Value)[] properties)
        {
            var node = new MarkupNode { Type = type, Name = name };
            foreach (var (propertyName, value) in properties) node.Properties[propertyName] = value;
            return node;
        }

        private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);
    }
}
