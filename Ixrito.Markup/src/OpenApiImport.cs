/*
 * Turns OpenAPI 3 or Swagger 2 spec text into a connector document. The base URL comes from the
 * first server or from host, schemes and basePath. Each path yields one endpoint per listed HTTP
 * method, and named schemas come from components or definitions with their property types
 * flattened to display strings. Endpoints merge path-level and operation parameters and name their
 * request and first resolvable 2xx response schema by $ref. When an earlier connector is given,
 * Parse reconciles the new endpoints against it before EnsureIds runs.
 */
using System.Text.Json;

namespace Ixrito.Markup
{
    /// <summary>
    /// Builds a connector from OpenAPI 3 or Swagger 2 specification text:
    /// servers, paths and their operations, and component or definition schemas.
    /// </summary>
    public static class OpenApiImport
    {
        /// <summary>
        /// Methods are checked in this order for each path, so endpoints under one path are added
        /// in this order whatever the spec's key order. Other keys such as "trace", "parameters" or
        /// "summary" are never read as operations.
        /// </summary>
        private static readonly string[] Methods =
            ["get", "post", "put", "patch", "delete", "head", "options"];

        /// <summary>
        /// Builds a connector from spec text. When an existing connector is
        /// supplied, it keeps its identity, name, authentication and empty
        /// folders; each imported endpoint matching an earlier non-manual
        /// endpoint by key or operation id takes over its id, samples,
        /// responses, draft, folder and schema history; manual endpoints
        /// are carried over as they are.
        /// </summary>
        public static ConnectorDocument Parse(string specJson, ConnectorDocument? existing = null)
        {
            // Text that is not valid JSON throws JsonException here, so YAML specs are not
            // accepted.
            using var document = JsonDocument.Parse(specJson);
            var root = document.RootElement;
            // Name and auth come from the existing connector when one is given, but the base URL
            // is always re-read from the spec.
            var connector = new ConnectorDocument
            {
                Name = existing?.Name ?? ReadTitle(root),
                BaseUrl = ReadBaseUrl(root),
                Auth = existing?.Auth ?? new ConnectorAuth(),
            };
            if (root.TryGetProperty("paths", out var paths) &&
                paths.ValueKind == JsonValueKind.Object)
            {
                foreach (var pathItem in paths.EnumerateObject())
                {
                    var path = pathItem.Name;
                    if (pathItem.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // Path-level parameters are read once and put before each operation's own
                    // list. An operation that re-declares the same name ends up with both entries.
                    var pathLevel = ReadParameters(pathItem.Value);
                    foreach (var method in Methods)
                    {
                        if (!pathItem.Value.TryGetProperty(method, out var operation) ||
                            operation.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }

                        // InvalidOperationException is what GetString throws when a field such as
                        // operationId or summary holds a non-string. Catching it drops only that
                        // operation, and the rest of the spec still imports.
                        try
                        {
                            connector.Endpoints.Add(
                                ReadEndpoint(method, path, operation, pathLevel));
                        }
                        catch (InvalidOperationException)
                        {
                            // A malformed operation is skipped.
                        }
                    }
                }
            }

            foreach (var schema in ReadSchemas(root))
            {
                connector.Schemas.Add(schema);
            }

            foreach (var endpoint in connector.Endpoints)
            {
                endpoint.Origin = EndpointOrigin.Imported;
            }

            if (existing is not null)
            {
                connector.Id = existing.Id;
                connector.EmptyFolders = existing.EmptyFolders;
                // Manual endpoints are excluded from matching. Each match is removed from this
                // list, so one earlier endpoint passes its data to at most one new endpoint.
                var reconciled = existing.Endpoints.Where(
                    e => e.Origin != EndpointOrigin.Manual).ToList();
                foreach (var endpoint in connector.Endpoints)
                {
                    // Key is tried before operation id. Earlier endpoints with an empty operation
                    // id never match by id. For example, an endpoint whose path changed but kept
                    // operationId "listPets" keeps its id, samples, draft and folder.
                    var match =
                        reconciled.FirstOrDefault(e => e.Key == endpoint.Key) ??
                        reconciled.FirstOrDefault(
                            e => e.OperationId.Length > 0 &&
                                e.OperationId == endpoint.OperationId);
                    if (match is not null)
                    {
                        reconciled.Remove(match);
                        endpoint.Id = match.Id;
                        endpoint.Samples = match.Samples;
                        endpoint.Responses = match.Responses;
                        endpoint.Draft = match.Draft;
                        endpoint.Folder = match.Folder;
                        endpoint.RequestSchemaHistory = match.RequestSchemaHistory;
                        endpoint.ResponseSchemaHistory = match.ResponseSchemaHistory;
                    }
                }

                // Manual endpoints are appended after the imported ones, unchanged and without
                // matching.
                connector.Endpoints.AddRange(existing.Endpoints.Where(
                    e => e.Origin == EndpointOrigin.Manual));
            }

            // This runs after reconciliation, so ids carried over from matches are already in
            // place.
            ConnectorJson.EnsureIds(connector);
            return connector;
        }

        /// <summary>The object's property, when the holder is an object that has it.</summary>
        private static bool TryObjectProperty(
            JsonElement holder, string name, out JsonElement value)
        {
            // value must be assigned before the short-circuit, because TryGetProperty is skipped
            // for non-objects and callers then receive default.
            value = default;
            return holder.ValueKind == JsonValueKind.Object &&
                holder.TryGetProperty(name, out value);
        }

        /// <summary>
        /// Falls back to "Connector" when info or title is absent, when info is not an object, or
        /// when title is JSON null.
        /// </summary>
        private static string ReadTitle(JsonElement root) =>
            !TryObjectProperty(root, "info", out var info) ||
                !TryObjectProperty(info, "title", out var title)
            ? "Connector" : title.GetString() ?? "Connector";

        private static string ReadBaseUrl(JsonElement root)
        {
            if (root.TryGetProperty("servers", out var servers) &&
                servers.ValueKind == JsonValueKind.Array &&
                servers.GetArrayLength() > 0 &&
                TryObjectProperty(servers[0], "url", out var url))
            {
                return url.GetString()?.TrimEnd('/') ?? "";
            }

            // Swagger 2 names its host outright.
            if (root.TryGetProperty("host", out var host))
            {
                var scheme = root.TryGetProperty("schemes", out var schemes) &&
                    schemes.ValueKind == JsonValueKind.Array &&
                    schemes.GetArrayLength() > 0
                    ? schemes[0].GetString()!
                    : "https";
                var basePath = root.TryGetProperty("basePath", out var path)
                    ? path.GetString() ?? ""
                    : "";
                return $"{scheme}://{host.GetString()}{basePath}".TrimEnd('/');
            }

            return "";
        }

        /// <summary>The declared parameters, body parameters excluded.</summary>
        private static List<EndpointParameter> ReadParameters(JsonElement holder)
        {
            var parameters = new List<EndpointParameter>();
            if (holder.TryGetProperty("parameters", out var list) &&
                list.ValueKind == JsonValueKind.Array)
            {
                foreach (var parameter in list.EnumerateArray())
                {
                    if (parameter.ValueKind != JsonValueKind.Object ||
                        !parameter.TryGetProperty("name", out var name))
                    {
                        continue;
                    }

                    // A missing or null "in" is treated as a query parameter.
                    var where = parameter.TryGetProperty("in", out var location)
                        ? location.GetString() ?? "query"
                        : "query";
                    if (where == "body")
                    {
                        continue; // the request schema takes its place
                    }

                    // Required holds only for a literal true, so an absent key or false leaves it
                    // false.
                    parameters.Add(new EndpointParameter
                    {
                        Name = name.GetString() ?? "",
                        In = where,
                        Required = parameter.TryGetProperty("required", out var required) &&
                            required.ValueKind == JsonValueKind.True,
                        // OpenAPI 3 nests the type in "schema"; Swagger 2 puts it beside.
                        Type = ReadParamType(parameter),
                        Description = parameter.TryGetProperty("description", out var description)
                            ? description.GetString()
                            : null,
                    });
                }
            }

            return parameters;
        }

        /// <summary>The scalar type a parameter is declared with, defaulting to string.</summary>
        private static string ReadParamType(JsonElement parameter)
        {
            // The OpenAPI 3 nested form is tried first. If that schema has no "type", for instance
            // only a $ref, the Swagger 2 sibling "type" is tried next, and "string" is the last
            // resort.
            if (TryObjectProperty(parameter, "schema", out var schema) &&
                TryObjectProperty(schema, "type", out var type))
            {
                return type.GetString() ?? "string";
            }

            return parameter.TryGetProperty("type", out var direct)
                ? direct.GetString() ?? "string"
                : "string";
        }

        private static ConnectorEndpoint ReadEndpoint(
            string method, string path, JsonElement operation,
            List<EndpointParameter> pathLevel)
        {
            // Method is stored upper-case. Without an operationId, one is built from method and
            // path, so "get" on "/pets/{id}" gives "get_/pets/{id}".
            var endpoint = new ConnectorEndpoint
            {
                Method = method.ToUpperInvariant(),
                Path = path,
                OperationId = operation.TryGetProperty("operationId", out var operationId)
                    ? operationId.GetString() ?? ""
                    : $"{method}_{path}",
                Summary = operation.TryGetProperty("summary", out var summary)
                    ? summary.GetString()
                    : null,
                Parameters = [.. pathLevel, .. ReadParameters(operation)],
            };

            // OpenAPI 3 carries the body under requestBody.
            if (TryObjectProperty(operation, "requestBody", out var requestBody) &&
                TryObjectProperty(requestBody, "content", out var content))
            {
                // The first media type whose name contains "json" and has an object schema wins,
                // such as "application/json" or "application/problem+json". Form or XML bodies are
                // ignored.
                foreach (var media in content.EnumerateObject())
                {
                    if (media.Name.Contains("json", StringComparison.OrdinalIgnoreCase) &&
                        TryObjectProperty(media.Value, "schema", out var schema))
                    {
                        endpoint.RequestSchema = RefName(schema);
                        break;
                    }
                }
            }
            else if (operation.TryGetProperty("parameters", out var parameters) &&
                parameters.ValueKind == JsonValueKind.Array)
            {
                // Swagger 2 carries the body as an "in": "body" parameter.
                foreach (var parameter in parameters.EnumerateArray())
                {
                    if (parameter.ValueKind == JsonValueKind.Object &&
                        parameter.TryGetProperty("in", out var location) &&
                        location.GetString() == "body" &&
                        TryObjectProperty(parameter, "schema", out var schema))
                    {
                        endpoint.RequestSchema = RefName(schema);
                        break;
                    }
                }
            }

            if (TryObjectProperty(operation, "responses", out var responses))
            {
                foreach (var response in responses.EnumerateObject())
                {
                    // Only status keys starting with '2' count, so "200" and "201" qualify but
                    // "default" does not. The spec's key order decides which 2xx response is tried
                    // first.
                    if (!response.Name.StartsWith('2'))
                    {
                        continue;
                    }

                    if (TryObjectProperty(response.Value, "content", out var responseContent))
                    {
                        // Non-object media entries are dropped. A json-named entry with a schema
                        // is preferred, and failing that, any entry with a schema is used.
                        var media = responseContent.EnumerateObject()
                            .Where(m => m.Value.ValueKind == JsonValueKind.Object)
                            .ToList();
                        var json = media.FirstOrDefault(
                            m => m.Name.Contains("json", StringComparison.OrdinalIgnoreCase) &&
                                m.Value.TryGetProperty("schema", out _));
                        // FirstOrDefault with no match returns a default JsonProperty whose Value
                        // kind is Undefined, which is how "none found" is detected here.
                        if (json.Value.ValueKind == JsonValueKind.Undefined)
                        {
                            json = media.FirstOrDefault(
                                m => m.Value.TryGetProperty("schema", out _));
                        }

                        if (json.Value.ValueKind == JsonValueKind.Object &&
                            json.Value.TryGetProperty("schema", out var schema))
                        {
                            endpoint.ResponseSchema = RefName(schema);
                        }
                    }
                    else if (TryObjectProperty(response.Value, "schema", out var schema))
                    {
                        endpoint.ResponseSchema = RefName(schema); // Swagger 2
                    }

                    // An inline schema yields null from RefName, so the loop moves on to the next
                    // 2xx response.
                    if (endpoint.ResponseSchema is not null)
                    {
                        break;
                    }
                }
            }

            return endpoint;
        }

        /// <summary>$ref name, unwrapping a single-level array item.</summary>
        private static string? RefName(JsonElement schema)
        {
            if (schema.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (schema.TryGetProperty("$ref", out var reference))
            {
                // Takes the reference's last path segment, so "#/components/schemas/Pet" gives
                // "Pet". An empty last segment gives null.
                var name = reference.GetString()?.Split('/').Last();
                return name is { Length: > 0 } ? name : null;
            }

            // An array schema resolves to its items' ref name, so both Pet and an array of Pet map
            // to "Pet". The call recurses, so items that are themselves arrays are unwrapped too.
            return
                schema.TryGetProperty("type", out var type) && type.GetString() == "array" &&
                schema.TryGetProperty("items", out var items)
                    ? RefName(items)
                    : null;
        }

        private static IEnumerable<ConnectorSchema> ReadSchemas(JsonElement root)
        {
            JsonElement schemas = default;
            // OpenAPI 3 components.schemas is preferred, and Swagger 2 definitions is used only
            // when that is absent. Being an iterator, this body runs only as Parse enumerates it.
            if (!(TryObjectProperty(root, "components", out var components) &&
                  TryObjectProperty(components, "schemas", out schemas)))
            {
                if (!root.TryGetProperty("definitions", out schemas))
                {
                    yield break;
                }
            }

            if (schemas.ValueKind != JsonValueKind.Object)
            {
                yield break;
            }

            foreach (var schema in schemas.EnumerateObject())
            {
                // Schemas without an object "properties", such as enums or compositions, are still
                // yielded with no properties.
                var result = new ConnectorSchema { Name = schema.Name };
                if (TryObjectProperty(schema.Value, "properties", out var properties) &&
                    properties.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in properties.EnumerateObject())
                    {
                        result.Properties[property.Name] = PropertyType(property.Value);
                    }
                }

                yield return result;
            }
        }

        /// <summary>A property's display type: reference name, array[], or scalar.</summary>
        private static string PropertyType(JsonElement property)
        {
            if (property.ValueKind != JsonValueKind.Object)
            {
                return "object";
            }

            if (property.TryGetProperty("$ref", out var reference))
            {
                return reference.GetString()?.Split('/').Last() ?? "object";
            }

            if (property.TryGetProperty("type", out var type))
            {
                var scalar = type.GetString() ?? "string";
                // Arrays recurse into their items and append "[]". An array of $ref Pet gives
                // "Pet[]", an array of arrays of integers gives "integer[][]", and an array
                // without items stays "array".
                return
                    scalar == "array" && property.TryGetProperty("items", out var items)
                        ? PropertyType(items) + "[]"
                        : scalar;
            }

            // A schema with neither $ref nor type, such as an allOf composition, displays as
            // "object".
            return "object";
        }
    }
}
