// A stand-in for the Ixrito platform API, for running this project here: not the product's server, which
// cannot be had. It answers only the endpoints this project's platform clients call (043 Ixrito.Platform.Client
// through 012's PlatformAdminStore), in the shapes those clients read, on 127.0.0.1 only, and keeps its state
// in a data folder so it survives a restart.
//
//   dotnet run --project stubs/PlatformApi -- --port 5081 --data .data/platform
//       [--tenant <tenant id>] [--client-id <app id>] [--authority https://login.microsoftonline.com]
//       [--bootstrap-admin <oid>]
//
// Point the program at it with the host setting administration.platformUrl = http://127.0.0.1:5081/
// (profile host-settings.json).
//
// Access: with enforcement off (a fresh platform) every call passes, signed in or not. With enforcement on,
// a call needs a bearer token (401 without), and the administration calls need a Tenant Admin (403 otherwise):
// the bootstrap administrator, or a member of an Entra group bound to a team assigned a "Tenant Admin" role.
// The first signed-in caller of a platform with no bootstrap administrator becomes it; enforcement cannot be
// turned on while nobody could then administer the platform.
// The edition /health names is "customer": this stand-in is a customer's install.

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PlatformApi;

var options = Options.Parse(args);
if (options is null)
{
    Console.Error.WriteLine("usage: platform-api-standin --port <port> --data <folder> [--tenant <id>] [--client-id <id>] [--authority <url>] [--bootstrap-admin <oid>]");
    return 2;
}

var store = new PlatformStore(options.DataDir);
if (options.BootstrapAdmin is { Length: > 0 } oid && store.Data.BootstrapAdminOid.Length == 0)
{
    store.Data.BootstrapAdminOid = oid;
    store.Data.ConfigVersion++;
    store.Save();
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{options.Port}/");
listener.Start();
Console.WriteLine($"[platform-api] listening on http://127.0.0.1:{options.Port}/ (data {Path.GetFullPath(options.DataDir)})");

var api = new Api(store, options);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); listener.Stop(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (listener.IsListening) listener.Stop(); };

while (!stop.IsCancellationRequested)
{
    HttpListenerContext context;
    try { context = await listener.GetContextAsync(); }
    catch (Exception) when (stop.IsCancellationRequested || !listener.IsListening) { break; }
    await api.HandleAsync(context);
}

return 0;

namespace PlatformApi
{
    public sealed record Options(int Port, string DataDir, string Tenant, string? ClientId, string Authority, string? BootstrapAdmin)
    {
        public static Options? Parse(string[] args)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal)) return null;
                map[args[i][2..]] = args[i + 1];
            }
            if (args.Length % 2 != 0) return null;
            if (!map.TryGetValue("port", out var p) || !int.TryParse(p, out var port) || port is <= 0 or > 65535) return null;
            if (!map.TryGetValue("data", out var data) || data.Length == 0) return null;
            return new Options(
                port,
                data,
                map.GetValueOrDefault("tenant") ?? "organizations",
                map.GetValueOrDefault("client-id"),
                (map.GetValueOrDefault("authority") ?? "https://login.microsoftonline.com").TrimEnd('/'),
                map.GetValueOrDefault("bootstrap-admin"));
        }
    }

    /// <summary>A refusal: the status and the sentence the platform gives as {"error": ...}.</summary>
    public sealed class Refusal(HttpStatusCode status, string message) : Exception(message)
    {
        public HttpStatusCode Status { get; } = status;
    }

    public sealed partial class Api(PlatformStore store, Options options)
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly string[] Types = ["Development", "Staging", "Sandbox", "Production"];
        private const string TenantAdmin = "Tenant Admin";

        private PlatformData Data => store.Data;

        private enum Need { Nothing, SignedIn, Admin }

        public async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            int status;
            try
            {
                var caller = Caller.From(request.Headers["Authorization"], DateTimeOffset.UtcNow);
                var path = (request.Url?.AbsolutePath ?? "/").Trim('/');
                var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                var body = request.HasEntityBody ? await JsonNodeFrom(request) : null;
                var (code, payload) = Route(request.HttpMethod, segments, request.QueryString["environmentId"], body, caller);
                status = (int)code;
                await Write(response, code, payload);
            }
            catch (Refusal refusal)
            {
                status = (int)refusal.Status;
                await Write(response, refusal.Status, new { error = refusal.Message });
            }
            catch (Exception e)
            {
                status = 500;
                Console.Error.WriteLine($"[platform-api] {e}");
                await Write(response, HttpStatusCode.InternalServerError, new { error = e.Message });
            }
            Console.WriteLine($"[platform-api] {request.HttpMethod} {request.Url?.PathAndQuery} -> {status}");
        }

        private static async Task<JsonNode?> JsonNodeFrom(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            if (text.Length == 0) return null;
            try { return JsonNode.Parse(text); }
            catch (JsonException) { throw new Refusal(HttpStatusCode.BadRequest, "The body is not JSON."); }
        }

        private static async Task Write(HttpListenerResponse response, HttpStatusCode code, object? payload)
        {
            response.StatusCode = (int)code;
            if (payload is not null && code != HttpStatusCode.NoContent)
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes);
            }
            response.Close();
        }

        private (HttpStatusCode, object?) Route(string method, string[] s, string? environmentFilter, JsonNode? body, Caller caller)
        {
            // An install nobody administers yet is claimed by its first signed-in caller.
            if (caller.IsSignedIn && Data.BootstrapAdminOid.Length == 0)
            {
                Data.BootstrapAdminOid = caller.Oid;
                Data.ConfigVersion++;
                store.Save();
            }

            switch (method, s)
            {
                case ("GET", ["health"]):
                    return Ok(new Dictionary<string, string> { ["status"] = "ok", ["platform"] = "ixrito", ["edition"] = "customer" });

                case ("GET", ["me"]):
                    Check(caller, Need.SignedIn);
                    return Ok(new
                    {
                        tenantId = caller.TenantId.Length > 0 ? caller.TenantId : options.Tenant,
                        userId = caller.Oid,
                        userName = caller.UserName,
                        organisation = (object?)null,
                    });

                case ("GET", ["install", "environments"]):
                    Check(caller, Need.SignedIn);
                    return Ok(Data.Environments.Select(e => new { id = e.Id, name = e.Name, type = e.Type }).ToList());

                case ("GET", ["environments"]):
                    Check(caller, Need.SignedIn);
                    return Ok(Data.Environments.Select(View).ToList());

                case ("POST", ["environments"]):
                    Check(caller, Need.Admin);
                    return CreateEnvironment(body);

                case ("PUT", ["environments", var id]):
                    Check(caller, Need.Admin);
                    return SetEnvironmentUrl(id, body);

                case ("GET", ["security", "config"]):
                    Check(caller, Need.Admin);
                    return Ok(Config());

                case ("PUT", ["security", "config"]):
                    Check(caller, Need.Admin);
                    return SetEnforcement(body);

                case ("GET", ["security", "graph-status"]):
                    Check(caller, Need.Admin);
                    return Ok(GraphStatus());

                case ("GET", ["security", "teams"]):
                    Check(caller, Need.Admin);
                    return Ok(Data.Teams.Select(View).ToList());

                case ("POST", ["security", "teams"]):
                    Check(caller, Need.Admin);
                    return CreateTeam(body);

                case ("DELETE", ["security", "teams", var id]):
                    Check(caller, Need.Admin);
                    return DeleteTeam(id);

                case ("GET", ["security", "business-units"]):
                    Check(caller, Need.Admin);
                    return Ok(Data.BusinessUnits.Select(View).ToList());

                case ("POST", ["security", "business-units"]):
                    Check(caller, Need.Admin);
                    return CreateBusinessUnit(body);

                case ("GET", ["security", "assignments"]):
                    Check(caller, Need.Admin);
                    return Ok(Data.Assignments
                        .Where(a => environmentFilter is null || a.EnvironmentId == environmentFilter)
                        .Select(View).ToList());

                case ("POST", ["security", "assignments"]):
                    Check(caller, Need.Admin);
                    return Assign(body);

                case ("DELETE", ["security", "assignments", var id]):
                    Check(caller, Need.Admin);
                    return Unassign(id);

                case ("GET", ["channel-keys"]):
                    Check(caller, Need.Admin);
                    return Ok(Data.ChannelKeys.Select(View).ToList());

                case ("POST", ["channel-keys"]):
                    Check(caller, Need.Admin);
                    return MintKey(body, caller);

                case ("POST", ["channel-keys", var id, "rotate"]):
                    Check(caller, Need.Admin);
                    return RotateKey(id);

                case ("PUT", ["channel-keys", var id, "webhook"]):
                    Check(caller, Need.Admin);
                    return SetWebhook(id, body);

                case ("DELETE", ["channel-keys", var id]):
                    Check(caller, Need.Admin);
                    return RevokeKey(id);

                case ("GET", ["apps"]):
                    Check(caller, Need.SignedIn);
                    return Ok(Data.Apps.Select(View).ToList());

                case ("GET", ["apps", var id]):
                    Check(caller, Need.SignedIn);
                    return Ok(View(App(id)));

                case ("POST", ["apps"]):
                    Check(caller, Need.Admin);
                    return CreateApp(body);

                case ("POST", ["apps", var id, "versions"]):
                    Check(caller, Need.Admin);
                    return PublishVersion(id, body, caller);

                case ("POST", ["apps", var id, "promote"]):
                    Check(caller, Need.Admin);
                    return Promote(id, body);
            }

            throw new Refusal(HttpStatusCode.NotFound, $"No endpoint {method} /{string.Join('/', s)}.");
        }

        // ---- access ----------------------------------------------------------------------------

        private void Check(Caller caller, Need need)
        {
            if (need == Need.Nothing || !Data.Enforcement) return;
            if (!caller.IsSignedIn)
                throw new Refusal(HttpStatusCode.Unauthorized, "Needs a signed-in account.");
            if (need == Need.Admin && !IsTenantAdmin(caller))
                throw new Refusal(HttpStatusCode.Forbidden, "No team you are in holds a role with ManageSecurity.");
        }

        private bool IsTenantAdmin(Caller caller) =>
            caller.Oid == Data.BootstrapAdminOid
            || Data.Assignments.Any(a =>
                string.Equals(a.Role.Name, TenantAdmin, StringComparison.OrdinalIgnoreCase)
                && Data.Teams.FirstOrDefault(t => t.Id == a.TeamId) is { } team
                && caller.Groups.Contains(team.EntraGroupId, StringComparer.OrdinalIgnoreCase));

        // ---- environments ----------------------------------------------------------------------

        [GeneratedRegex("^[a-z0-9]{1,16}$")]
        private static partial Regex EnvironmentName();

        private (HttpStatusCode, object?) CreateEnvironment(JsonNode? body)
        {
            var name = Text(body, "name") ?? "";
            var type = Text(body, "type");
            var defaultUrl = Text(body, "defaultUrl");
            if (!EnvironmentName().IsMatch(name))
                throw new Refusal(HttpStatusCode.BadRequest, "An environment name is letters and digits only, lower case, up to 16.");
            if (type is null || !Types.Contains(type, StringComparer.Ordinal))
                throw new Refusal(HttpStatusCode.BadRequest, $"The type must be one of {string.Join(", ", Types)}.");
            if (defaultUrl is not null) RequireUrl(defaultUrl);
            if (Data.Environments.Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Refusal(HttpStatusCode.Conflict, $"An environment named '{name}' already exists.");
            var row = new EnvironmentRow
            {
                Id = PlatformStore.NewId(), Name = name, Type = type, CreatedAt = DateTime.UtcNow, DefaultUrl = defaultUrl,
            };
            Data.Environments.Add(row);
            store.Save();
            return (HttpStatusCode.Created, View(row));
        }

        private (HttpStatusCode, object?) SetEnvironmentUrl(string id, JsonNode? body)
        {
            var row = Data.Environments.FirstOrDefault(e => e.Id == id)
                ?? throw new Refusal(HttpStatusCode.NotFound, $"No environment '{id}'.");
            var url = Text(body, "url");
            if (url is not null) RequireUrl(url);
            // No URL puts the environment back on its default, where it has one.
            row.Url = url;
            store.Save();
            return Ok(View(row));
        }

        private static void RequireUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new Refusal(HttpStatusCode.BadRequest, $"'{url}' is not an absolute http or https address.");
        }

        private static object View(EnvironmentRow e) => new
        {
            id = e.Id,
            name = e.Name,
            createdAt = e.CreatedAt,
            dataTier = e.Type == "Production" ? "production" : "non-production",
            type = e.Type,
            url = e.Url ?? e.DefaultUrl,
            urlIsDefault = e.Url is null && e.DefaultUrl is not null,
            urlReason = e.Url is null && e.DefaultUrl is null
                ? "No URL: none was given when the environment was created, and none has been set since."
                : null,
        };

        // ---- security configuration ------------------------------------------------------------

        private object Config() => new
        {
            enforcement = Data.Enforcement,
            bootstrapAdminOid = Data.BootstrapAdminOid,
            configVersion = Data.ConfigVersion,
        };

        private (HttpStatusCode, object?) SetEnforcement(JsonNode? body)
        {
            var enabled = body?["enabled"] is JsonValue v && v.TryGetValue<bool>(out var b)
                ? b
                : throw new Refusal(HttpStatusCode.BadRequest, "The body needs { \"enabled\": true | false }.");
            if (enabled && !Data.Enforcement && Data.BootstrapAdminOid.Length == 0)
                throw new Refusal(HttpStatusCode.Conflict,
                    "Nobody could administer the platform with enforcement on: sign in once first, so that the platform has a bootstrap administrator.");
            if (enabled != Data.Enforcement)
            {
                Data.Enforcement = enabled;
                Data.ConfigVersion++;
                store.Save();
            }
            return Ok(Config());
        }

        private object GraphStatus()
        {
            var enabled = options.ClientId is { Length: > 0 };
            return new
            {
                enabled,
                granted = false,
                detail = enabled
                    ? "Admin consent has not been granted to this platform's application for GroupMember.Read.All and Organization.Read.All."
                    : "No application is registered for Graph on this platform, so the Graph fallback is off.",
                consentUrl = enabled
                    ? $"{options.Authority}/{Uri.EscapeDataString(options.Tenant)}/adminconsent?client_id={Uri.EscapeDataString(options.ClientId!)}"
                    : "",
            };
        }

        // ---- teams, business units, assignments ------------------------------------------------

        private (HttpStatusCode, object?) CreateTeam(JsonNode? body)
        {
            var name = Text(body, "name");
            var group = Text(body, "entraGroupId");
            var unit = Text(body, "businessUnitId");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(group))
                throw new Refusal(HttpStatusCode.BadRequest, "A team needs a name and an Entra group.");
            if (unit is { Length: > 0 } && Data.BusinessUnits.All(u => u.Id != unit))
                throw new Refusal(HttpStatusCode.BadRequest, $"No business unit '{unit}'.");
            if (Data.Teams.Any(t => string.Equals(t.EntraGroupId, group, StringComparison.OrdinalIgnoreCase)))
                throw new Refusal(HttpStatusCode.Conflict, "A team is already bound to that Entra group.");
            var row = new TeamRow { Id = PlatformStore.NewId(), Name = name.Trim(), EntraGroupId = group.Trim(), BusinessUnitId = unit ?? "" };
            Data.Teams.Add(row);
            store.Save();
            return (HttpStatusCode.Created, View(row));
        }

        private (HttpStatusCode, object?) DeleteTeam(string id)
        {
            if (Data.Teams.RemoveAll(t => t.Id == id) == 0)
                throw new Refusal(HttpStatusCode.NotFound, $"No team '{id}'.");
            // A team's assignments go with it.
            Data.Assignments.RemoveAll(a => a.TeamId == id);
            store.Save();
            return (HttpStatusCode.NoContent, null);
        }

        private static object View(TeamRow t) => new { id = t.Id, name = t.Name, businessUnitId = t.BusinessUnitId, entraGroupId = t.EntraGroupId };

        private (HttpStatusCode, object?) CreateBusinessUnit(JsonNode? body)
        {
            var name = Text(body, "name");
            var parent = Text(body, "parentId");
            if (string.IsNullOrWhiteSpace(name))
                throw new Refusal(HttpStatusCode.BadRequest, "A business unit needs a name.");
            if (parent is { Length: > 0 } && Data.BusinessUnits.All(u => u.Id != parent))
                throw new Refusal(HttpStatusCode.BadRequest, $"No business unit '{parent}'.");
            parent = parent is { Length: > 0 } ? parent : null;
            if (Data.BusinessUnits.Any(u => u.ParentId == parent && string.Equals(u.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new Refusal(HttpStatusCode.Conflict, $"'{name}' already stands under that parent.");
            var row = new BusinessUnitRow { Id = PlatformStore.NewId(), Name = name.Trim(), ParentId = parent };
            Data.BusinessUnits.Add(row);
            store.Save();
            return (HttpStatusCode.Created, View(row));
        }

        private object View(BusinessUnitRow u)
        {
            // The names from the top of the tree down to this unit.
            var path = new List<string>();
            for (var at = u; at is not null; at = at.ParentId is null ? null : Data.BusinessUnits.FirstOrDefault(p => p.Id == at.ParentId))
                path.Insert(0, at.Name);
            return new { id = u.Id, name = u.Name, parentId = u.ParentId, path };
        }

        private (HttpStatusCode, object?) Assign(JsonNode? body)
        {
            var team = Text(body, "teamId") ?? "";
            var environment = Text(body, "environmentId") ?? "";
            var role = body?["role"]?.Deserialize<RoleRef>(Json);
            if (Data.Teams.All(t => t.Id != team))
                throw new Refusal(HttpStatusCode.BadRequest, $"No team '{team}'.");
            if (Data.Environments.All(e => e.Id != environment))
                throw new Refusal(HttpStatusCode.BadRequest, $"No environment '{environment}'.");
            if (role is null || string.IsNullOrWhiteSpace(role.Name))
                throw new Refusal(HttpStatusCode.BadRequest, "An assignment needs a role.");
            if (Data.Assignments.Any(a => a.TeamId == team && a.EnvironmentId == environment
                    && a.Role.Kind == role.Kind && a.Role.Name == role.Name && a.Role.AppId == role.AppId && a.Role.RoleId == role.RoleId))
                throw new Refusal(HttpStatusCode.Conflict, "The team already holds that role there.");
            var row = new AssignmentRow { Id = PlatformStore.NewId(), TeamId = team, EnvironmentId = environment, Role = role };
            Data.Assignments.Add(row);
            store.Save();
            return (HttpStatusCode.Created, View(row));
        }

        private (HttpStatusCode, object?) Unassign(string id)
        {
            if (Data.Assignments.RemoveAll(a => a.Id == id) == 0)
                throw new Refusal(HttpStatusCode.NotFound, $"No assignment '{id}'.");
            store.Save();
            return (HttpStatusCode.NoContent, null);
        }

        private static object View(AssignmentRow a) => new
        {
            id = a.Id,
            teamId = a.TeamId,
            environmentId = a.EnvironmentId,
            role = new { kind = a.Role.Kind, name = a.Role.Name, appId = a.Role.AppId, roleId = a.Role.RoleId },
        };

        // ---- channel keys ----------------------------------------------------------------------

        private (HttpStatusCode, object?) MintKey(JsonNode? body, Caller caller)
        {
            var customer = Text(body, "customer");
            var products = body?["productIds"] is JsonArray list
                ? list.Select(p => p?.GetValue<string>() ?? "").Where(p => p.Length > 0).ToList()
                : [];
            var webhook = Text(body, "notifyWebhookUrl");
            if (string.IsNullOrWhiteSpace(customer))
                throw new Refusal(HttpStatusCode.BadRequest, "A channel key needs a customer.");
            if (products.Count == 0)
                throw new Refusal(HttpStatusCode.BadRequest, "A channel key is bound to at least one product.");
            if (webhook is not null) RequireUrl(webhook);
            var key = NewKey();
            var row = new ChannelKeyRow
            {
                Id = PlatformStore.NewId(), Customer = customer.Trim(), Products = products, CreatedAt = DateTime.UtcNow,
                CreatedBy = caller.Oid, NotifyWebhookUrl = webhook, KeyHash = Hash(key),
            };
            Data.ChannelKeys.Add(row);
            store.Save();
            return (HttpStatusCode.Created, new { id = row.Id, key });
        }

        private (HttpStatusCode, object?) RotateKey(string id)
        {
            var row = Key(id);
            if (row.Revoked) throw new Refusal(HttpStatusCode.Conflict, "A revoked key is not rotated.");
            var key = NewKey();
            row.KeyHash = Hash(key);
            store.Save();
            return Ok(new { id = row.Id, key });
        }

        private (HttpStatusCode, object?) SetWebhook(string id, JsonNode? body)
        {
            var row = Key(id);
            if (row.Revoked) throw new Refusal(HttpStatusCode.Conflict, "A revoked key has no webhook.");
            var url = Text(body, "url");
            if (url is not null) RequireUrl(url);
            row.NotifyWebhookUrl = url;
            store.Save();
            return (HttpStatusCode.NoContent, null);
        }

        private (HttpStatusCode, object?) RevokeKey(string id)
        {
            Key(id).Revoked = true;
            store.Save();
            return (HttpStatusCode.NoContent, null);
        }

        private ChannelKeyRow Key(string id) =>
            Data.ChannelKeys.FirstOrDefault(k => k.Id == id) ?? throw new Refusal(HttpStatusCode.NotFound, $"No channel key '{id}'.");

        private static string NewKey() =>
            "ixck_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string Hash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

        private static object View(ChannelKeyRow k) => new
        {
            id = k.Id, customer = k.Customer, products = k.Products, revoked = k.Revoked,
            createdAt = k.CreatedAt, createdBy = k.CreatedBy, notifyWebhook = k.NotifyWebhookUrl is not null,
        };

        // ---- apps and promotion ----------------------------------------------------------------

        private AppRow App(string id) =>
            Data.Apps.FirstOrDefault(a => a.Id == id) ?? throw new Refusal(HttpStatusCode.NotFound, $"No app '{id}'.");

        private (HttpStatusCode, object?) CreateApp(JsonNode? body)
        {
            var name = Text(body, "name");
            var environment = Text(body, "environmentId") ?? "";
            if (string.IsNullOrWhiteSpace(name))
                throw new Refusal(HttpStatusCode.BadRequest, "An app needs a name.");
            if (Data.Environments.All(e => e.Id != environment))
                throw new Refusal(HttpStatusCode.BadRequest, $"No environment '{environment}'.");
            var row = new AppRow { Id = PlatformStore.NewId(), Name = name.Trim(), EnvironmentId = environment };
            Data.Apps.Add(row);
            store.Save();
            return (HttpStatusCode.Created, new { id = row.Id, environmentId = row.EnvironmentId, name = row.Name });
        }

        private (HttpStatusCode, object?) PublishVersion(string id, JsonNode? body, Caller caller)
        {
            var app = App(id);
            var files = body?["files"]?.Deserialize<Dictionary<string, string>>(Json);
            if (files is null || files.Count == 0)
                throw new Refusal(HttpStatusCode.BadRequest, "A version is published with its files.");
            var version = new AppVersionRow
            {
                Id = PlatformStore.NewId(), Number = app.Versions.Count + 1, CreatedAt = DateTime.UtcNow, CreatedBy = caller.Oid, Files = files,
            };
            app.Versions.Add(version);
            store.Save();
            return (HttpStatusCode.Created, new { id = version.Id, number = version.Number, createdAt = version.CreatedAt, createdBy = version.CreatedBy });
        }

        private (HttpStatusCode, object?) Promote(string id, JsonNode? body)
        {
            var app = App(id);
            var target = Text(body, "toEnvironmentId") ?? "";
            var versionId = Text(body, "versionId");
            var dryRun = body?["dryRun"] is JsonValue d && d.TryGetValue<bool>(out var dr) && dr;
            var environment = Data.Environments.FirstOrDefault(e => e.Id == target)
                ?? throw new Refusal(HttpStatusCode.NotFound, $"No environment '{target}'.");
            var version = versionId is null
                ? app.Versions.LastOrDefault() ?? throw new Refusal(HttpStatusCode.Conflict, $"'{app.Name}' has no published version to promote.")
                : app.Versions.FirstOrDefault(v => v.Id == versionId) ?? throw new Refusal(HttpStatusCode.NotFound, $"'{app.Name}' has no version '{versionId}'.");

            var warnings = new List<string>();
            if (app.Installed.TryGetValue(environment.Id, out var installed))
            {
                if (installed == version.Number)
                    warnings.Add($"{environment.Name} already runs version {installed}.");
                else if (installed > version.Number)
                    warnings.Add($"{environment.Name} runs version {installed}; this goes back to {version.Number}.");
            }
            if (!dryRun)
            {
                app.Installed[environment.Id] = version.Number;
                store.Save();
            }
            return Ok(new
            {
                dryRun,
                version = version.Number,
                toEnvironment = environment.Name,
                plan = new
                {
                    collectionsToCreate = Array.Empty<string>(),
                    indexesToEnsure = Array.Empty<object>(),
                    entities = Array.Empty<object>(),
                    entitiesRemoved = Array.Empty<string>(),
                    warnings,
                },
            });
        }

        private static object View(AppRow a) => new
        {
            id = a.Id, name = a.Name, environmentId = a.EnvironmentId, currentPublishedVersionId = a.Versions.LastOrDefault()?.Id ?? "",
        };

        // ---- helpers ---------------------------------------------------------------------------

        private static (HttpStatusCode, object?) Ok(object value) => (HttpStatusCode.OK, value);

        private static string? Text(JsonNode? body, string name)
        {
            if (body is not JsonObject o) return null;
            // The clients send camelCase; a Maker sends PascalCase. Either is read.
            var node = o.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            return node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        }
    }
}
