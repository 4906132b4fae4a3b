using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Ixrito.Platform.Client;

/// <summary>
/// The client side of the reserved system connector that reaches an application's EntityStore.
/// Invoke calls arrive connector-shaped (method, path, query string, JSON body) and are routed to
/// that store over plain HTTP; the response body comes back verbatim.
/// </summary>
public sealed class EntityConnectorClient
{
    /// <summary>The reserved connector's name.</summary>
    public const string SystemConnectorName = "Entities (system)";

    private readonly HttpClient _http;
    private readonly string _appId;

    public EntityConnectorClient(HttpClient http, string appId)
    {
        _http = http;
        _appId = appId;
    }

    /// <summary>Whether a connector name is the reserved system connector (case-insensitive).</summary>
    public static bool Handles(string connector) =>
        string.Equals(connector, SystemConnectorName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps an operation's method/path onto an EntityStore route under apps/{app}/entities/{resource}[/{id}].
    /// QUERY becomes POST .../{resource}/query. Returns null for paths the store has no route for
    /// (more than two segments, none at all, GET on a bare resource, or QUERY with an id).
    /// </summary>
    public static (string Method, string Path)? Map(string method, string path, string appId)
    {
        // Empty and whitespace-only segments are dropped, so "/orders//7/" counts as two segments,
        // and "/" or "" counts as none and maps to null.
        string[] segments = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length > 2 || segments.Length == 0)
        {
            return null;
        }
        string verb = (method ?? "").Trim().ToUpperInvariant();
        if (verb == "GET" && segments.Length == 1)
        {
            return null;
        }
        if (verb == "QUERY" && segments.Length == 2)
        {
            return null;
        }
        // Each part is escaped on its own, so a '/' or '?' inside an id or app id stays within its
        // single path segment.
        var path2 = new StringBuilder($"apps/{Uri.EscapeDataString(appId)}/entities/{Uri.EscapeDataString(segments[0])}");
        if (segments.Length == 2)
        {
            path2.Append('/').Append(Uri.EscapeDataString(segments[1]));
        }
        // QUERY is sent as POST to a /query sub-route. For example, ("QUERY", "/orders", "app1")
        // gives ("POST", "apps/app1/entities/orders/query"), and ("GET", "/orders/7", "app1")
        // gives ("GET", "apps/app1/entities/orders/7").
        return verb == "QUERY" ? ("POST", path2.Append("/query").ToString()) : (verb, path2.ToString());
    }

    /// <summary>
    /// Invokes a connectorized operation against the application's EntityStore, mapping the
    /// request to a store route by path and method, query string and body. The response body is
    /// returned verbatim.
    /// </summary>
    public async Task<ConnectorInvokeResult> InvokeAsync(
        string method,
        string path,
        IReadOnlyDictionary<string, string>? query = null,
        object? body = null,
        CancellationToken cancellationToken = default)
    {
        if (Map(method, path, _appId) is not { } mapped)
        {
            return new ConnectorInvokeResult(
                400, false, null,
                $"'{method} {path}' is not an Entity API route (expected METHOD /route[/id]).");
        }
        var (verb, route) = mapped;
        string location = route + QueryString(query);
        // Only POST, PATCH and DELETE get their own call. Every other mapped verb is sent as GET.
        // A missing body is sent as an empty JSON object.
        HttpResponseMessage response = verb switch
        {
            "POST" => await _http.PostAsJsonAsync(location, body ?? new { }, cancellationToken),
            "PATCH" => await _http.PatchAsJsonAsync(location, body ?? new { }, cancellationToken),
            "DELETE" => await _http.DeleteAsync(location, cancellationToken),
            _ => await _http.GetAsync(location, cancellationToken)
        };
        // The body is read before checking the status so that failed responses still return their
        // text.
        string text = await response.Content.ReadAsStringAsync(cancellationToken);
        int code = (int)response.StatusCode;
        return response.IsSuccessStatusCode
            ? new ConnectorInvokeResult(code, true, text, null)
            : new ConnectorInvokeResult(code, false, text, ServerError(text));
    }

    /// <summary>
    /// Both keys and values are escaped. A null or empty dictionary adds no '?' at all.
    /// </summary>
    private static string QueryString(IReadOnlyDictionary<string, string>? query) =>
        query is null || query.Count == 0
            ? ""
            : "?" + string.Join("&", query.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));

    // Error responses that are JSON objects carrying "error" (optionally with "missing" or
    // "unknown") become the invoke's fail message; otherwise the raw body is used.
    private static string? ServerError(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out JsonElement error) &&
                error.ValueKind == JsonValueKind.String &&
                error.GetString() is { Length: > 0 } message)
            {
                // "missing" wins over "unknown" when both are present. The value is appended as
                // raw JSON, such as `Field required ["name"]`.
                string suffix = document.RootElement.TryGetProperty("missing", out JsonElement missing)
                    ? $" {missing.GetRawText()}"
                    : document.RootElement.TryGetProperty("unknown", out JsonElement unknown)
                        ? $" {unknown.GetRawText()}"
                        : "";
                return message + suffix;
            }
        }
        catch (JsonException)
        {
        }
        // Bodies that are not JSON, or that have no non-empty "error" string, are returned
        // unchanged as the fail message.
        return body;
    }
}
