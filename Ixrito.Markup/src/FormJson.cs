using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Markup;

/// <summary>Reads and writes form (and component) documents as JSON.</summary>
public static class FormJson
{
    /// <summary>
    /// Property names are camelCase and read case-insensitively; nulls are left out on write, and
    /// enums are written by name. Nodes go through <see cref="MarkupNodeConverter"/>.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new MarkupNodeConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize(FormDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return JsonSerializer.Serialize(document, Options);
    }

    /// <summary>
    /// A document without a root is rejected; a v1 component's event outputs are moved to its
    /// events on read (<see cref="ComponentContractRules.Migrate"/>).
    /// </summary>
    public static FormDocument Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        var document = JsonSerializer.Deserialize<FormDocument>(json, Options)
            ?? throw new JsonException("The document is not a form.");
        if (document.Root is null || document.Root.Type.Length == 0)
            throw new JsonException("A form document needs a 'root' node.");
        ComponentContractRules.Migrate(document);
        return document;
    }
}
