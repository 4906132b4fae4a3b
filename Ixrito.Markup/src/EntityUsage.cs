using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>
/// Finds the actions — the ones riding in the document's form attachment — that
/// reach for a particular entity: by composed endpoint id, optionally by one
/// input attribute; and the class-level queries, actions that read the
/// <em>whole</em> collection rather than one instance. A class-level reference
/// is an action whose <c>kind</c> is <c>runQuery</c> and whose query runs over
/// the entity — handlers are inline JSON, so the references are discovered by
/// walking the JSON.
/// </summary>
public static class EntityUsage
{
    /// <summary>
    /// Every reference the pairs (path + JSON content) hold for the entity: a
    /// result per matching action per key it uses. The caller decides where the
    /// results are shown and what the entries do.
    /// </summary>
    public static IReadOnlyList<EntityReference> FindReferences(
        EntityDocument entity,
        string? attribute,
        IEnumerable<KeyValuePair<string, string>> formFiles)
    {
        // A result is added for every matching action and every matching input key, so one action
        // can yield several entries and duplicates are kept.
        var results = new List<EntityReference>();
        // Instance references (by attribute) need the entity's id; the
        // class-level ones (no attribute) don't — a fresh, unsaved entity still
        // has the queries that read its collection.
        if (attribute != null && string.IsNullOrWhiteSpace(entity.Id)) return results;
        // When the id is empty this suffix is "-" alone, but InspectAction checks the id before
        // using it, so a bare dash never matches.
        string idSuffix = "-" + entity.Id;

        foreach (var (path, content) in formFiles)
        {
            try
            {
                // Only JsonException is caught, so one unparsable file is skipped and the rest are
                // still searched.
                using var doc = JsonDocument.Parse(content);
                Walk(doc.RootElement, path, entity, idSuffix, attribute, results);
            }
            catch (JsonException)
            {
                // A malformed file is not this catalog's problem.
            }
        }
        return results;
    }

    private static void Walk(JsonElement element, string path, EntityDocument entity,
        string idSuffix, string? attribute, List<EntityReference> results)
    {
        // Every object at any depth is treated as a possible action, including objects nested
        // inside another action's arguments.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // The object is checked before its children, so a parent action's results come
                // before those of actions nested inside it.
                InspectAction(element, path, entity, idSuffix, attribute, results);
                foreach (var child in element.EnumerateObject())
                    Walk(child.Value, path, entity, idSuffix, attribute, results);
                break;
            case JsonValueKind.Array:
                foreach (var child in element.EnumerateArray())
                    Walk(child, path, entity, idSuffix, attribute, results);
                break;
        }
    }

    private static void InspectAction(JsonElement obj, string path, EntityDocument entity,
        string idSuffix, string? attribute, List<EntityReference> results)
    {
        // The action's display name, when it has one.
        string? name = obj.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
            ? n.GetString() : null;

        // The instance reference: the action endpoint's id ends in this entity's
        // composed `{Kind}-{shortId}` and — for an attribute usage — an input
        // feeds the attribute.
        if (!string.IsNullOrEmpty(entity.Id) &&
            obj.TryGetProperty("endpointId", out var endpointId) &&
            endpointId.ValueKind == JsonValueKind.String)
        {
            var id = endpointId.GetString();
            // Ordinal suffix match: with entity id "ab12", any endpoint id ending in "-ab12"
            // matches, whatever comes before the dash.
            if (id != null && id.EndsWith(idSuffix, StringComparison.Ordinal))
            {
                // With no attribute, the match is recorded on the endpoint alone, and the inputs
                // are not read.
                if (attribute == null)
                {
                    results.Add(new EntityReference(path, Describe(name, id)));
                }
                else if (obj.TryGetProperty("inputs", out var inputs) &&
                         inputs.ValueKind == JsonValueKind.Object)
                {
                    // Input names are compared ignoring case, so "Body.Name" also matches the
                    // attribute "name"; the label always uses this lower-case form.
                    var bodyKey = "body." + attribute;
                    foreach (var input in inputs.EnumerateObject())
                        if (string.Equals(input.Name, bodyKey, StringComparison.OrdinalIgnoreCase))
                            results.Add(new EntityReference(path, Describe(name, id) + " · input " + bodyKey));
                }
            }
        }

        // The class-level reference: a query over this entity's whole collection.
        if (attribute == null &&
            obj.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String &&
            string.Equals(kind.GetString(), "runQuery", StringComparison.OrdinalIgnoreCase) &&
            obj.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Object &&
            args.TryGetProperty("entity", out var queryEntity) &&
            queryEntity.ValueKind == JsonValueKind.String &&
            string.Equals(queryEntity.GetString(), entity.Collection, StringComparison.OrdinalIgnoreCase))
        {
            // One object can produce both an endpoint reference and this query reference when it
            // carries both shapes.
            results.Add(new EntityReference(path, Describe(name, "runQuery " + entity.Collection)));
        }
    }

    /// <summary>
    /// A reference's entry: the action's display name followed by what it
    /// uses, or — without a name — just what it uses.
    /// </summary>
    private static string Describe(string? actionName, string what)
        => string.IsNullOrEmpty(actionName) ? what : $"action '{actionName}' → {what}";
}
