using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Ixrito.Markup;

/// <summary>
/// One entity of a solution, as its <c>.entity.json</c> holds it: the stable id it is bound by, its
/// name, collection and record-id pattern, its attributes and supporting schemas, the relationships
/// it declares, its commands, lists, forms and the routes that answer for it.
/// </summary>
public sealed class EntityDocument
{
    /// <summary>Stable identity: models, privileges and endpoint ids bind to it, so a rename moves nothing.</summary>
    [Description("Stable identity: models, privileges and endpoint ids bind to it, so a rename moves nothing.")]
    public string Id { get; set; } = "";

    [Description("The entity's display name.")]
    public string Name { get; set; } = "";

    /// <summary>The collection its records are stored in (<see cref="EntityRules.CollectionFor"/>).</summary>
    [Description("The collection its records are stored in.")]
    public string Collection { get; set; } = "";

    /// <summary>The shape of its record ids (<see cref="EntityRules.IdPatternFor"/>).</summary>
    [Description("The shape of its record ids.")]
    public string IdPattern { get; set; } = "";

    /// <summary>A junction entity only joins two others; it is listed after the rest.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsJunction { get; set; }

    [Description("The attributes, in declared order.")]
    public List<EntityAttribute> Attributes { get; set; } = [];

    /// <summary>The entity-local schemas its attributes name — nested groups and line items.</summary>
    [Description("Entity-local schemas its attributes name: nested groups and line items.")]
    public List<ConnectorSchema> SupportingSchemas { get; set; } = [];

    [Description("The relationships it declares to other entities.")]
    public List<EntityRelationship> Relationships { get; set; } = [];

    [Description("Its commands, per slot.")]
    public List<EntityCommand> Commands { get; set; } = [];

    [Description("Its lists (a lookup route names one).")]
    public List<EntityList> Lists { get; set; } = [];

    [Description("The forms created for it (a main or home route names one).")]
    public List<EntityFormLink> Forms { get; set; } = [];

    [Description("The routes that answer for it; a blank route is generated.")]
    public EntityRoutes Routes { get; set; } = new();
}

/// <summary>One attribute of an entity.</summary>
public sealed class EntityAttribute
{
    public string Name { get; set; } = "";

    /// <summary>string, integer, number, currency, boolean, datetime, enum, id, object, an entity
    /// name (a reference), a supporting schema, or either of the last two with <c>[]</c>.</summary>
    public string Type { get; set; } = "string";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Required { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Deprecated { get; set; }

    /// <summary>Authored, or produced by the API (shown read-only).</summary>
    public EntityAttributeOrigin Origin { get; set; }

    /// <summary>Free text; an enum's values are written here, <c>·</c>-joined.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Note { get; set; }
}

/// <summary>A relationship an entity declares to <see cref="Target"/> (by name).</summary>
public sealed class EntityRelationship
{
    /// <summary>The attribute or name the relationship goes by.</summary>
    public string Name { get; set; } = "";

    public string Target { get; set; } = "";

    public EntityRelationshipKind Kind { get; set; }

    public EntityRelationshipStorage Storage { get; set; }
}

/// <summary>A command an entity offers in one slot of its bands.</summary>
public sealed class EntityCommand
{
    /// <summary>What <c>commandInvoked</c> raises; unique within the entity.</summary>
    public string Id { get; set; } = "";

    public string Label { get; set; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Glyph { get; set; }

    public EntityCommandSlot Slot { get; set; }

    public EntityCommandAction Action { get; set; } = new();
}

/// <summary>A named list of an entity's records.</summary>
public sealed class EntityList
{
    /// <summary>Stable id; a lookup route stores it, so renaming the list keeps the lookup.</summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";
}

/// <summary>A form created for an entity, by name.</summary>
public sealed class EntityFormLink
{
    public string Form { get; set; } = "";
}

/// <summary>The three routes of an entity; null or blank means "generated".</summary>
public sealed class EntityRoutes
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Main { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Home { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Lookup { get; set; }
}

/// <summary>A synthetic index declared on an entity.</summary>
public sealed class EntityIndex
{
    public string Name { get; set; } = "";

    public EntityIndexKind Kind { get; set; }

    /// <summary>The attributes it covers, in key order.</summary>
    public List<string> Fields { get; set; } = [];
}

/// <summary>A place a form file reaches for an entity: the file and what in it does.</summary>
public sealed record EntityReference(string Path, string Description);

/// <summary>One card of an entity's main form: its name, its title and its fields.</summary>
public sealed record EntityFormSection(string Name, string Title, IReadOnlyList<EntityFormField> Fields);

/// <summary>An attribute the creation form leaves out, and why.</summary>
public sealed record EntityFormSkip(EntityAttribute Attribute, string Reason);

/// <summary>A named control of a form, projected onto the attribute it supplies.</summary>
public sealed record ProjectedField(string ControlName, string ControlType, EntityAttribute Attribute);

/// <summary>A node of a form that projects nothing: its type and why.</summary>
public sealed record ProjectedSkip(string ControlType, string Reason);

/// <summary>The entity a form's controls amount to, the fields that make it and what was passed over.</summary>
public sealed record FormProjection(EntityDocument Entity, IReadOnlyList<ProjectedField> Fields, IReadOnlyList<ProjectedSkip> Skipped);

/// <summary>Why a form's save behaviour cannot be written as it stands.</summary>
public sealed record BehaviourRefusal(string Reason);

/// <summary>
/// What <see cref="AuthoredFormBehaviour.Bind"/> decided: the behaviour to attach (null when
/// refused), the submit control it settled on, the attribute → control-expression bindings it
/// read, and every reason it refused.
/// </summary>
public sealed record BehaviourDecision(
    FormLogic? Behaviour,
    string? Submit,
    IReadOnlyDictionary<string, string> Bindings,
    IReadOnlyList<BehaviourRefusal> Refusals)
{
    /// <summary>True when the behaviour was written.</summary>
    public bool Bound => Behaviour is not null && Refusals.Count == 0;
}
