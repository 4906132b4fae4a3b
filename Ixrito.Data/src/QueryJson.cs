/*
 * Converts a Query to and from indented camelCase JSON. Enums are written as camelCase names but
 * may also be read from integers. Null properties are dropped on write, and property names match
 * case-insensitively on read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Data;

/// <summary>The JSON form of a query: enums as camelCase strings.</summary>
public static class QueryJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    public static string Serialize(Query query) => JsonSerializer.Serialize(query, Options);
    /// <summary>
    /// A literal JSON null makes the serializer return null, which is turned here into a
    /// JsonException.
    /// </summary>
    public static Query Deserialize(string json) =>
        JsonSerializer.Deserialize<Query>(json, Options) ?? throw new JsonException("The document is not a query.");
}
