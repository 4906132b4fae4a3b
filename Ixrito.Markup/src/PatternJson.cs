/*
 * Converts a PatternDocument to and from JSON text through one shared options object, so text
 * written by Serialize reads back through Deserialize with the same camelCase member names and
 * enum spellings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Markup;

/// <summary>Reads and writes V2 pattern documents as JSON.</summary>
public static class PatternJson
{
    /// <summary>
    /// Reading accepts any member-name case, comments and trailing commas; writing leaves out null
    /// members, so an unset Component, Mount, Min or padding is omitted and reads back as null.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize(PatternDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return JsonSerializer.Serialize(document, Options);
    }

    public static PatternDocument Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The JSON literal null deserializes to null and is turned into a JsonException, so
        // callers get a document or an exception.
        return JsonSerializer.Deserialize<PatternDocument>(json, Options)
            ?? throw new JsonException("The document is not a pattern.");
    }
}
