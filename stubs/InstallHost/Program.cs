// A stand-in for a BriraBex install, for running this project here: not the product's servers, which cannot be
// had. One https server on 127.0.0.1 that plays three hosts of an install:
//   - the install's address lookup: GET /.well-known/brirabex answers the install connection the connected start
//     (BriraBex.InstallStart) reads: its platform API (the stubs/PlatformApi stand-in, given on the command line),
//     its data relay (this server, /data/) and its sign-in (this server's own sign-in stand-in);
//   - the data relay: POST /data/relay/call and /data/relay/stream, as Ixrito.Application.Relay.HttpRelayTransport
//     sends them, handed to the project's own relay dispatchers (AddDrayageRelayDispatchers, the platform's map
//     tile dispatchers) through its RelayRouter, over the drayage storage (AddDrayageStorage) on the MongoDB
//     stand-in; a call without a bearer token this server issued is refused (401);
//   - the Microsoft sign-in service, as a B2C-style authority https://{host}/tfp/{tenant}/{policy}/ that the real
//     MSAL library signs in against (see SignIn.cs): it consents at once for one of its accounts.
// It needs a certificate for 127.0.0.1/localhost that this machine trusts: run trust-cert.sh once (as root).
//
//   dotnet run --project stubs/InstallHost -- --port 5443 --platform http://127.0.0.1:5081/
//       --mongo mongodb://127.0.0.1:27300 --data .data/installhost
//       [--name "BriraBex (this machine)"] [--product brirabex]
//       [--cert /etc/ssl/ixrito-installhost/localhost.crt] [--key /etc/ssl/ixrito-installhost/localhost.key]
//       [--tenant brirabex.test] [--policy b2c_1_signin] [--client-id <guid>]
//       [--account "upn=Display Name=group,group"]...
//
// The address a person types in the program's Connect step: localhost:5443 (or 127.0.0.1:5443).

using System.Net;
using System.Security.Cryptography.X509Certificates;
using InstallHost;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var options = Options.Parse(args);
if (options is null)
{
    Console.Error.WriteLine(Options.Usage);
    return 2;
}
if (!File.Exists(options.CertFile) || !File.Exists(options.KeyFile))
{
    Console.Error.WriteLine($"[install-host] no certificate at {options.CertFile} / {options.KeyFile}: run stubs/InstallHost/trust-cert.sh (as root) first.");
    return 2;
}

Directory.CreateDirectory(options.DataDir);
var certificate = X509Certificate2.CreateFromPemFile(options.CertFile, options.KeyFile);
var signIn = new SignIn(options);
var relay = new Relay(options, signIn);

var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, options.Port, listen => listen.UseHttps(certificate));
});
var app = builder.Build();

app.Use(async (context, next) =>
{
    await next(context);
    Console.WriteLine($"[install-host] {context.Request.Method} {context.Request.Path}{context.Request.QueryString.Value?.Split('&')[0]} -> {context.Response.StatusCode}");
});

// The install's address lookup.
app.MapGet("/.well-known/brirabex", (HttpContext context) => Results.Json(new
{
    name = options.Name,
    host = context.Request.Host.Value,
    apiUrl = options.PlatformUrl,
    dataUrl = $"https://{context.Request.Host.Value}{Relay.Path}",
    clientId = options.ClientId,
    authority = signIn.AuthorityFor(context.Request),
    scopes = signIn.Scopes,
}));

relay.Map(app);
signIn.Map(app);

app.MapFallback((HttpContext context) => Results.Json(new { error = $"nothing at {context.Request.Path}" }, statusCode: 404));

Console.WriteLine($"[install-host] listening on https://localhost:{options.Port}/ (platform {options.PlatformUrl}, MongoDB {options.Mongo}, data {Path.GetFullPath(options.DataDir)})");
Console.WriteLine($"[install-host] sign-in authority https://localhost:{options.Port}/tfp/{options.Tenant}/{options.Policy}/, client {options.ClientId}, tenant id {signIn.TenantId}");
foreach (var account in signIn.Accounts)
    Console.WriteLine($"[install-host] account {account.Upn} ({account.Name}) oid {account.Oid}");
await app.RunAsync();
return 0;

namespace InstallHost
{
    /// <summary>The stand-in's command line.</summary>
    public sealed record Options(
        int Port,
        string PlatformUrl,
        string Mongo,
        string DataDir,
        string Name,
        string Product,
        string CertFile,
        string KeyFile,
        string Tenant,
        string Policy,
        string ClientId,
        IReadOnlyList<string> Accounts)
    {
        public const string Usage =
            "usage: install-host-standin --port <port> --platform <platform API url> --mongo <connection string> --data <folder>\n" +
            "       [--name <install name>] [--product <product>] [--cert <pem>] [--key <pem>]\n" +
            "       [--tenant <name>] [--policy <name>] [--client-id <guid>] [--account \"upn=Display Name=group,group\"]...";

        public static Options? Parse(string[] args)
        {
            if (args.Length % 2 != 0) return null;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var accounts = new List<string>();
            for (var i = 0; i < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal)) return null;
                if (args[i] == "--account") accounts.Add(args[i + 1]);
                else map[args[i][2..]] = args[i + 1];
            }
            string[] known = ["port", "platform", "mongo", "data", "name", "product", "cert", "key", "tenant", "policy", "client-id"];
            if (map.Keys.Any(k => !known.Contains(k))) return null;
            if (!map.TryGetValue("port", out var p) || !int.TryParse(p, out var port) || port is <= 0 or > 65535) return null;
            if (!map.TryGetValue("platform", out var platform) || !Uri.TryCreate(platform, UriKind.Absolute, out _)) return null;
            if (!map.TryGetValue("mongo", out var mongo) || mongo.Length == 0) return null;
            if (!map.TryGetValue("data", out var data) || data.Length == 0) return null;
            if (accounts.Count == 0)
                accounts.AddRange(["admin@brirabex.test=Alex Admin", "user@brirabex.test=Uma User"]);
            return new Options(
                port,
                platform.TrimEnd('/') + "/",
                mongo,
                data,
                map.GetValueOrDefault("name") ?? "BriraBex (this machine)",
                map.GetValueOrDefault("product") ?? "brirabex",
                map.GetValueOrDefault("cert") ?? "/etc/ssl/ixrito-installhost/localhost.crt",
                map.GetValueOrDefault("key") ?? "/etc/ssl/ixrito-installhost/localhost.key",
                map.GetValueOrDefault("tenant") ?? "brirabex.test",
                map.GetValueOrDefault("policy") ?? "b2c_1_signin",
                map.GetValueOrDefault("client-id") ?? "6f1c3a52-9d0b-4c7e-8a41-2b5d7e9f0c13",
                accounts);
        }
    }
}
