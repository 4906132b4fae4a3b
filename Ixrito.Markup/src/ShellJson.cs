using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Markup;

/// <summary>
/// The one writer and reader of a shell's bytes: camelCase, indented, with nulls and empty
/// collections left out.
/// </summary>
public static class ShellJson
{
    /// <summary>The filename suffix a supplement carries on disk: <c>Contacts.draft.shell.json</c>.</summary>
    public const string Suffix = ".shell.json";

    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // The shape's collections are empty by default — omit them, so a shell that wants no
        // rail footer says nothing rather than "\"items\": []".
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { OmitEmptyCollections }
        }
    };

    static void OmitEmptyCollections(JsonTypeInfo info)
    {
        // Only the header, rail and footer are adjusted; every other type, and every other
        // property of these three, keeps its collections as written.
        if (info.Type != typeof(ShellHeader) && info.Type != typeof(ShellRail) && info.Type != typeof(ShellFooter))
            return;
        foreach (var property in info.Properties)
        {
            if (!property.PropertyType.IsGenericType)
                continue;
            var generic = property.PropertyType.GetGenericTypeDefinition();
            if (generic != typeof(List<>) && generic != typeof(Dictionary<,>))
                continue;
            // The predicate sees the boxed value, so a null list is left out too, since it fails
            // the pattern just like a list of zero items.
            property.ShouldSerialize = static (_, value) => value is System.Collections.ICollection { Count: > 0 };
        }
    }

    /// <summary>True when a file is a supplement's shell.</summary>
    public static bool IsShellFile(string? path)
        => !string.IsNullOrEmpty(path) && path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writing uses the same options as reading, so a document that omits empty lists and nulls
    /// round-trips to the same defaults.
    /// </summary>
    public static string Serialize(ShellDocument document) => JsonSerializer.Serialize(document, Options);

    /// <summary>Parses a shell. Throws a <see cref="JsonException"/> when the file is not one.</summary>
    public static ShellDocument Deserialize(string json)
    {
        // A literal "null" document deserializes to null; that is turned into the same exception a
        // malformed file gives, so callers catch one type.
        var doc = JsonSerializer.Deserialize<ShellDocument>(json, Options)
            ?? throw new JsonException("The document is not a shell.");
        // Ids are filled on read, so a section written without one gets a fresh id on every parse
        // unless the shell is saved back.
        EnsureIds(doc);
        return doc;
    }

    /// <summary>
    /// Gives every rail section — sections, bottom band and context pages — an identity if it lacks one.
    /// </summary>
    public static void EnsureIds(ShellDocument document)
    {
        // Context pages are walked too, though Validate never checks them; a section counts as
        // lacking an id only when the id is empty, not when it is whitespace.
        foreach (var section in document.Rail.Sections.Concat(document.Rail.Bottom)
                     .Concat(document.Rail.Contexts.Values.SelectMany(c => c)))
            if (section.Id.Length == 0)
                section.Id = Guid.NewGuid().ToString("n");
    }
}
