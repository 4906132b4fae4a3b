/*
 * Answers the platform's HTTP routes in memory for tests, so a client built on this handler never
 * reaches a server. Each call first honours Down, is then recorded in Asked, passes the optional
 * bearer-token gate, and is finally matched on method and path segments to one route.
 * Environments, channel keys, the enforcement flag and its version live in instance fields. One
 * instance therefore keeps state across calls, and a PUT to the security config can switch the
 * gate on for every later request.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriraBex.Tests.Administration;

/// <summary>
/// Answers in memory as the platform API does (stubs/PlatformApi: the same routes, shapes and refusals), for the
/// endpoints the administration jobs reach. With enforcement on, a call without a bearer token is refused 401 and
/// one from anybody but the administrator ("admin") 403, except reading /me and /environments; while <see cref="Down"/> it fails as a
/// refused connection does.
/// </summary>
internal sealed class FakePlatform : HttpMessageHandler
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Seed data listed with e2 before e1, so GET /environments returns production first; created
    /// environments are appended after them.
    /// </summary>
    private readonly List<Env> _environments =
    [
        new("e2", "prod", "Production", new DateTime(2025, 1, 2), "https://prod.example.com"),
        new("e1", "dev", "Development", new DateTime(2025, 1, 1), null),
    ];
    private readonly List<Key> _keys = [];
    /// <summary>
    /// Reported as configVersion; it starts at 1 and rises by one only when a PUT actually flips
    /// enforcement.
    /// </summary>
    private long _version = 1;

    public bool Down { get; set; }
    public bool Enforcement { get; set; }

    /// <summary>Every request as "METHOD path · bearer token".</summary>
    public List<string> Asked { get; } = [];

    private sealed record Env(string Id, string Name, string Type, DateTime CreatedAt, string? Url)
    {
        /// <summary>
        /// A Type of exactly "Production" gives dataTier "production", anything else
        /// "non-production"; the seeded dev entry has no Url, so it reports urlReason "No URL was
        /// given.".
        /// </summary>
        public object View => new { id = Id, name = Name, createdAt = CreatedAt, type = Type, url = Url, urlIsDefault = false,
            dataTier = Type == "Production" ? "production" : "non-production", urlReason = Url is null ? "No URL was given." : null };
    }

    private sealed record Key(string Id, string Customer, List<string> Products, DateTime CreatedAt)
    {
        public bool Revoked { get; set; }
        public string? Webhook { get; set; }
        /// <summary>
        /// notifyWebhook tells only whether a webhook URL is set, never the URL itself, and
        /// createdBy is fixed.
        /// </summary>
        public object View => new { id = Id, customer = Customer, products = Products, revoked = Revoked, createdAt = CreatedAt,
            createdBy = "oid-admin", notifyWebhook = Webhook is not null };
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Checked before anything else, so a call made while down is neither recorded in Asked nor
        // answered.
        if (Down) throw new HttpRequestException(HttpRequestError.ConnectionError, "Connection refused (127.0.0.1:5081)");
        // Only the Bearer scheme counts; any other scheme leaves token null, which yields 401
        // while enforcement is on.
        var token = request.Headers.Authorization is { Scheme: "Bearer" } auth ? auth.Parameter : null;
        // Trimmed, split and unescaped, so /channel-keys/k1/rotate becomes ["channel-keys", "k1",
        // "rotate"] for the list patterns below.
        string[] path = [.. request.RequestUri!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString)];
        Asked.Add($"{request.Method} {string.Join('/', path)} · {token}");
        var body = request.Content is null ? null : await request.Content.ReadFromJsonAsync<JsonObject>(ct);

        // /health stays open even while enforcement is on.
        if (Enforcement && path is not ["health"])
        {
            if (token is null) return Answer(HttpStatusCode.Unauthorized, new { error = "Needs a signed-in account." });
            if (token != "admin" && !(request.Method == HttpMethod.Get && path is ["me"] or ["environments"]))
                return Answer(HttpStatusCode.Forbidden, new { error = "No team you are in holds a role with ManageSecurity." });
        }

        switch (request.Method.Method, path)
        {
            case ("GET", ["health"]):
                return Answer(HttpStatusCode.OK, new { status = "ok", platform = "ixrito", edition = "customer" });
            case ("GET", ["me"]):
                // Without a token, which is possible only while enforcement is off, userId is
                // empty and the name begins with anonymous.
                return Answer(HttpStatusCode.OK, new { tenantId = "t1", userId = token ?? "", userName = $"{token ?? "anonymous"}@contoso.com" });
            case ("GET", ["environments"]):
                return Answer(HttpStatusCode.OK, _environments.Select(e => e.View));
            case ("POST", ["environments"]):
                var name = (string?)body?["name"] ?? "";
                if (_environments.Any(e => e.Name == name))
                    return Answer(HttpStatusCode.Conflict, new { error = $"An environment named '{name}' already exists." });
                // Ids follow the list size, so the first created environment gets e3; a missing
                // name becomes an empty string, and a second nameless create then conflicts.
                var created = new Env($"e{_environments.Count + 1}", name, (string?)body?["type"] ?? "", DateTime.UtcNow, (string?)body?["defaultUrl"]);
                _environments.Add(created);
                return Answer(HttpStatusCode.Created, created.View);
            case ("GET", ["security", "config"]):
                return Answer(HttpStatusCode.OK, Config());
            case ("PUT", ["security", "config"]):
                // Flips only on a change: with enforcement off and enabled true, enforcement turns
                // on and the version goes from 1 to 2, while repeating the same PUT leaves both
                // unchanged.
                if (Enforcement != (bool)body!["enabled"]!) (Enforcement, _version) = (!Enforcement, _version + 1);
                return Answer(HttpStatusCode.OK, Config());
            case ("GET", ["security", "graph-status"]):
                return Answer(HttpStatusCode.OK, new { enabled = true, granted = false, detail = "Admin consent has not been granted.",
                    consentUrl = "https://login.microsoftonline.com/t1/adminconsent?client_id=app1" });
            case ("GET", ["channel-keys"]):
                return Answer(HttpStatusCode.OK, _keys.Select(k => k.View));
            case ("POST", ["channel-keys"]):
                var products = body?["productIds"]?.AsArray().Select(p => (string)p!).ToList() ?? [];
                if (products.Count == 0) return Answer(HttpStatusCode.BadRequest, new { error = "A channel key is bound to at least one product." });
                // The first key is k1 and a customer must be given; the secret returned below is
                // generated afresh and is not stored on the Key.
                var key = new Key($"k{_keys.Count + 1}", (string)body!["customer"]!, products, DateTime.UtcNow) { Webhook = (string?)body["notifyWebhookUrl"] };
                _keys.Add(key);
                return Answer(HttpStatusCode.Created, new { id = key.Id, key = "ixck_" + Guid.NewGuid().ToString("N") });
            // An unknown id fails the when-guard and falls through to the 404 at the end; rotating
            // returns a new secret but changes no stored state.
            case ("POST", ["channel-keys", var id, "rotate"]) when _keys.Find(k => k.Id == id) is { } rotated:
                return rotated.Revoked
                    ? Answer(HttpStatusCode.Conflict, new { error = "A revoked key is not rotated." })
                    : Answer(HttpStatusCode.OK, new { id, key = "ixck_" + Guid.NewGuid().ToString("N") });
            case ("PUT", ["channel-keys", var id, "webhook"]) when _keys.Find(k => k.Id == id) is { } hooked:
                // A missing url clears the webhook, so the key's view then reports notifyWebhook
                // false.
                hooked.Webhook = (string?)body?["url"];
                return Answer(HttpStatusCode.NoContent, null);
            case ("DELETE", ["channel-keys", var id]) when _keys.Find(k => k.Id == id) is { } revoked:
                // The revoked key stays in the list, so GET still shows it with revoked true, and
                // a repeated DELETE still answers 204.
                revoked.Revoked = true;
                return Answer(HttpStatusCode.NoContent, null);
        }

        return Answer(HttpStatusCode.NotFound, new { error = $"No endpoint {request.Method} /{string.Join('/', path)}." });
    }

    private object Config() => new { enforcement = Enforcement, bootstrapAdminOid = "oid-admin", configVersion = _version };

    private static HttpResponseMessage Answer(HttpStatusCode status, object? payload) =>
        new(status) { Content = payload is null ? null : JsonContent.Create(payload, options: Web) };
}
