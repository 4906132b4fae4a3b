using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Markup;

/// <summary>Reads and writes connector documents as JSON.</summary>
public static class ConnectorJson
{
    /// <summary>
    /// Case-insensitive reading lets hand-written files use either casing; null-valued properties
    /// are left out on write.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { OmitEmptySchemaHistories },
        },
    };

    // Empty schema histories and an empty folder list stay out of the file; other empty lists still
    // serialize.
    static void OmitEmptySchemaHistories(JsonTypeInfo info)
    {
        // Property names here are already camel-cased by the naming policy, hence the
        // case-insensitive match on "emptyFolders"; renaming the property silently drops this
        // rule.
        if (info.Type == typeof(ConnectorDocument))
        {
            foreach (var property in info.Properties)
                if (property.Name.Equals("emptyFolders", StringComparison.OrdinalIgnoreCase))
                    property.ShouldSerialize = (_, value) => value is List<string> names && names.Count > 0;
            return;
        }

        // Any endpoint property whose name ends in "SchemaHistory" is covered, so a new one added
        // with that suffix is omitted when empty too.
        if (info.Type != typeof(ConnectorEndpoint)) return;
        foreach (var property in info.Properties)
            if (property.Name.EndsWith("SchemaHistory", StringComparison.OrdinalIgnoreCase))
                property.ShouldSerialize = (_, value) => value is List<string> versions && versions.Count > 0;
    }

    public static string Serialize(ConnectorDocument document)
        => JsonSerializer.Serialize(document, Options);

    public static ConnectorDocument Deserialize(string json)
    {
        var document = JsonSerializer.Deserialize<ConnectorDocument>(json, Options)
            ?? throw new JsonException("The document is not a connector.");
        // Ids are minted on every load, so loading a file lacking them twice yields different ids
        // unless it is saved in between.
        EnsureIds(document);
        return document;
    }

    /// <summary>Mints ids for anything that lacks one — connectors saved before ids existed, and
    /// hand-written ones. An id must be stable, so it cannot be derived at the point of use.</summary>
    public static void EnsureIds(ConnectorDocument document)
    {
        // Ids are 32 hex digits without dashes; an empty string is the only value treated as
        // missing.
        if (document.Id.Length == 0) document.Id = System.Guid.NewGuid().ToString("n");
        foreach (var endpoint in document.Endpoints)
            if (endpoint.Id.Length == 0) endpoint.Id = System.Guid.NewGuid().ToString("n");
    }
}
