using System.Text.Json.Serialization;

namespace Ixrito.Markup;

/// <summary>
/// One endpoint in a connector: method, path, parameters, schemas, and saved requests and responses.
/// </summary>
public sealed class ConnectorEndpoint
{
    /// <summary>Stable identity, independent of <see cref="Method"/> and <see cref="Path"/>. Forms bind to
    /// this, so editing a path no longer orphans them; re-import matches on it before falling back to
    /// METHOD + path. Minted on load when absent.</summary>
    public string Id { get; set; } = "";

    /// <summary>HTTP method (GET, POST, …).</summary>
    public string Method { get; set; } = "GET";

    /// <summary>Path template relative to the base URL (e.g. /pet/{petId}).</summary>
    public string Path { get; set; } = "/";

    /// <summary>Whether this endpoint came from the OpenAPI spec or was hand-authored (manual endpoints survive re-import).</summary>
    public EndpointOrigin Origin { get; set; }

    /// <summary>Organizational folder in the connector tree. Null means grouped by the first path
    /// segment; setting it makes the grouping explicit. Folders never affect the URL.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Folder { get; set; }

    /// <summary>Operation id / display name from the spec.</summary>
    public string OperationId { get; set; } = "";

    /// <summary>Short summary from the spec.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Summary { get; set; }

    /// <summary>Parameters (path/query/header).</summary>
    public List<EndpointParameter> Parameters { get; set; } = new();

    /// <summary>Schema name of the request body, if any. This is the DEFAULT — the one IxritoGen emits
    /// and forms bind to; earlier candidates live in <see cref="RequestSchemaHistory"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RequestSchema { get; set; }

    /// <summary>Earlier request-schema candidates for this endpoint, newest last; the default is <see
    /// cref="RequestSchema"/>.</summary>
    public List<string> RequestSchemaHistory { get; set; } = new();

    /// <summary>Schema name of the 2xx response body, if any. This is the DEFAULT — the one IxritoGen
    /// emits and forms bind to; earlier captures live in <see cref="ResponseSchemaHistory"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ResponseSchema { get; set; }

    /// <summary>Earlier response-schema captures for this endpoint, newest last; the default is <see
    /// cref="ResponseSchema"/>.</summary>
    public List<string> ResponseSchemaHistory { get; set; } = new();

    /// <summary>Saved request payloads for this endpoint.</summary>
    public List<RequestSample> Samples { get; set; } = new();

    /// <summary>The current working request (params/query/headers/body) — persisted so edits are dirty and survive reload.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RequestSample? Draft { get; set; }

    /// <summary>Saved responses for this endpoint.</summary>
    public List<SavedResponse> Responses { get; set; } = new();

    /// <summary>
    /// Derived, never stored: the method is upper-cased and the path kept as written, so "get" with
    /// "/pet/{petId}" gives "GET /pet/{petId}". Two endpoints whose methods differ only in case
    /// share a key, while paths differing only in case do not. Renaming the path or method changes
    /// the key but not Id.
    /// </summary>
    [JsonIgnore]
    public string Key => Method.ToUpperInvariant() + " " + Path;
}

/// <summary>How an endpoint came to exist: the OpenAPI spec, or the editor.</summary>
public enum EndpointOrigin
{
    /// <summary>
    /// The enum is written by name in camel case ("imported"), so renaming a member breaks files
    /// already saved, while reordering members does not.
    /// </summary>
    Imported,
    /// <summary>
    /// Appending a member is safe for reading old files; a file naming a member this build lacks
    /// fails to load.
    /// </summary>
    Manual,
}
