using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Markup;

// A saved model ARRANGES the entities — where each card sits, which are collapsed, where
// the notes go. It never carries an entity's own shape.
//
// HOW AN ENTITY IS NAMED HERE: by its stable `Id` (EntityDocument.Id), never by `Name`,
// so a rename leaves the card where it stood.

/// <summary>
/// Where one entity sits on the model's canvas — a POSITION, nothing more.
/// </summary>
public sealed class EntityModelNode
{
    /// <summary>The entity's stable id (<see cref="EntityDocument.Id"/>) — never its name, so a rename moves nothing.</summary>
    [Description("The entity's stable id (EntityDocument.Id) — never its name, so a rename moves nothing.")]
    public string Entity { get; set; } = "";

    /// <summary>Card position in canvas units.</summary>
    [Description("Card position in canvas units.")]
    public float X { get; set; }

    /// <summary>
    /// Canvas units, like X.
    /// </summary>
    public float Y { get; set; }

    /// <summary>Attribute rows hidden; only the header shows. Omitted when false.</summary>
    [Description("Attribute rows hidden; only the header shows. Omitted when false.")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Collapsed { get; set; }
}

/// <summary>A free note placed on the canvas.</summary>
public sealed class EntityModelNote
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>
    /// Default note size in canvas units, used when the file omits width or height.
    /// </summary>
    public float Width { get; set; } = 240;
    public float Height { get; set; } = 96;
}

/// <summary>
/// On-disk form of an ENTITY MODEL — the diagram over a solution's entities: where each
/// one sits and the free notes. JSON, one per model, in <c>Database/</c> next to the
/// entities.
/// </summary>
public sealed class EntityModelDocument
{
    /// <summary>
    /// Written as 1 by default; nothing in the reader checks it.
    /// </summary>
    [Description("Format version.")]
    public int Version { get; set; } = 1;

    /// <summary>Stable identity, minted on load when absent.</summary>
    [Description("Stable identity, minted on load when absent.")]
    public string Id { get; set; } = "";

    /// <summary>Display name of the model (a solution may have several).</summary>
    [Description("Display name of the model (a solution may have several).")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Omitted from the file when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }

    [Description("The entities on this canvas, each by stable id with its position.")]
    public List<EntityModelNode> Nodes { get; set; } = [];

    [Description("Free notes placed on the canvas.")]
    public List<EntityModelNote> Notes { get; set; } = [];
}

/// <summary>
/// The entity-model file format: the JSON rules every writer honours so two tools
/// cannot rewrite one model into two different files.
/// </summary>
public static class EntityModelJson
{
    /// <summary>The file name of a model in the project: its name plus this suffix.</summary>
    public const string Suffix = ".model.json";

    /// <summary>Where models live in a project: a folder of loose files, next to the entities they describe.</summary>
    public const string Folder = "Database";

    /// <summary>
    /// Case-insensitive property names let hand-edited files with other casing still load, while
    /// writing always uses camelCase. Nulls and empty lists are dropped, so a fresh document writes
    /// little beyond version, id and name.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        // Explicit ENUMS: a number is opaque to a human reading the file; lower-case
        // matches every other name in the format.
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { OmitEmptyCollections } },
    };

    /// <summary>
    /// Omit EMPTY LISTS of a model document from the file — `"notes": []` is noise, not
    /// information.
    /// </summary>
    static void OmitEmptyCollections(JsonTypeInfo info)
    {
        // Applies only to the document's own lists. Node and note types keep their default
        // property handling.
        if (info.Type != typeof(EntityModelDocument)) return;
        foreach (var property in info.Properties)
        {
            // Only properties declared exactly as List<T> qualify. A null list is also skipped,
            // since null is not an ICollection.
            if (property.PropertyType.IsGenericType
                && property.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                property.ShouldSerialize = (_, value) => value is System.Collections.ICollection { Count: > 0 };
        }
    }

    /// <summary>Is <paramref name="path"/> a model file, by the suffix every writer honours? Case-insensitive — one suffix, not two near-duplicates.</summary>
    public static bool IsModelFile(string path) => path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);

    public static string Serialize(EntityModelDocument document) => JsonSerializer.Serialize(document, Options);

    public static EntityModelDocument Deserialize(string json)
    {
        // A JSON literal null deserializes to null and is rejected here. Malformed JSON throws
        // JsonException from the serializer itself.
        var document = JsonSerializer.Deserialize<EntityModelDocument>(json, Options)
                       ?? throw new JsonException("The document is not an entity model.");
        // Minting runs only on load. A document built in code and serialized directly can still
        // carry empty ids.
        EnsureIds(document);
        return document;
    }

    /// <summary>Mints an id for the document and for every note that has none.</summary>
    public static void EnsureIds(EntityModelDocument document)
    {
        // Only an empty id is replaced, so existing ids survive every load. The "n" format gives
        // 32 hex digits with no hyphens.
        if (document.Id.Length == 0)
            document.Id = Guid.NewGuid().ToString("n");
        foreach (var note in document.Notes)
        {
            if (note.Id.Length == 0)
                note.Id = Guid.NewGuid().ToString("n");
        }
    }
}
