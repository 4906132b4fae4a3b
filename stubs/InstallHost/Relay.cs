// A stand-in for a BriraBex install's data relay, for running this project here: not the product's data service.
// It answers what Ixrito.Application.Relay.HttpRelayTransport sends to {dataUrl}relay/call (one RelayCall, one
// RelayReply) and {dataUrl}relay/stream (one RelayCall, RelayReply lines) with the project's own relay dispatchers
// through its RelayRouter. Each environment a call names gets the drayage storage composed as the program composes
// it (AddDrayageStorage) over the MongoDB stand-in, in the database a product's environment has
// ({product}_{environment}_drayage), with its module boot run once (install marks in that database); the dispatchers are the drayage module's
// (AddDrayageRelayDispatchers) and the platform's map tiles (PlatformRelay.Dispatchers), which the drayage relay
// client also calls. A call without a bearer token the sign-in stand-in issued is refused with 401.

using System.Collections.Concurrent;
using System.Text.Json;
using Ixrito.Application;
using Ixrito.Application.Relay;
using Ixrito.Drayage.Application;
using Ixrito.Drayage.Storage;
using Ixrito.Persistence;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace InstallHost;

public sealed class Relay(Options options, SignIn signIn)
{
    /// <summary>Where the relay is served: the install connection's dataUrl.</summary>
    public const string Path = "/data/";

    private readonly ConcurrentDictionary<string, Lazy<Task<Environment>>> _environments = new(StringComparer.Ordinal);

    private sealed record Environment(ServiceProvider Services, RelayRouter Router);

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost(Path + "relay/call", CallAsync);
        app.MapPost(Path + "relay/stream", StreamAsync);
    }

    private async Task CallAsync(HttpContext context)
    {
        if (await AdmitAsync(context) is not { } admitted) return;
        var (call, environment) = admitted;
        var reply = await environment.Router.HandleAsync(call, environment.Services, context.RequestAborted);
        await WriteAsync(context, StatusCodes.Status200OK, reply);
    }

    private async Task StreamAsync(HttpContext context)
    {
        if (await AdmitAsync(context) is not { } admitted) return;
        var (call, environment) = admitted;
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "application/x-ndjson";
        await foreach (var reply in environment.Router.StreamAsync(call, environment.Services, context.RequestAborted))
        {
            await context.Response.Body.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply, RelayJson.Default.RelayReply), context.RequestAborted);
            await context.Response.Body.WriteAsync("\n"u8.ToArray(), context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
        }
    }

    /// <summary>The call and its environment, or null once a refusal has been written.</summary>
    private async Task<(RelayCall Call, Environment Environment)?> AdmitAsync(HttpContext context)
    {
        if (!signIn.Accepts(context.Request.Headers.Authorization))
        {
            context.Response.Headers.WWWAuthenticate = "Bearer";
            await WriteAsync(context, StatusCodes.Status401Unauthorized,
                RelayReply.Failed(new RelayFault("unauthorized", "Sign in: the relay answers only a bearer token its sign-in issued.")));
            return null;
        }
        RelayCall? call;
        try
        {
            call = await JsonSerializer.DeserializeAsync(context.Request.Body, RelayJson.Default.RelayCall, context.RequestAborted);
        }
        catch (JsonException e)
        {
            await WriteAsync(context, StatusCodes.Status400BadRequest, RelayReply.Failed(new RelayFault("bad_request", "The body is not a relay call: " + e.Message)));
            return null;
        }
        if (call is null || string.IsNullOrEmpty(call.Module) || string.IsNullOrEmpty(call.Port) || string.IsNullOrEmpty(call.Method))
        {
            await WriteAsync(context, StatusCodes.Status400BadRequest, RelayReply.Failed(new RelayFault("bad_request", "The relay call names no module, port or method.")));
            return null;
        }
        if (!(call.Environment is { Length: > 0 } name && name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9')))
        {
            await WriteAsync(context, StatusCodes.Status400BadRequest, RelayReply.Failed(new RelayFault("bad_request", $"'{call.Environment}' is not an environment name.")));
            return null;
        }
        var opening = _environments.GetOrAdd(call.Environment, name => new Lazy<Task<Environment>>(() => OpenAsync(name)));
        try
        {
            return (call, await opening.Value);
        }
        catch (Exception e)
        {
            // Not kept: the next call tries again (the MongoDB stand-in may not have been up yet).
            _environments.TryRemove(new KeyValuePair<string, Lazy<Task<Environment>>>(call.Environment, opening));
            Console.Error.WriteLine($"[install-host] relay: environment '{call.Environment}' did not open: {e.Message}");
            await WriteAsync(context, StatusCodes.Status503ServiceUnavailable,
                RelayReply.Failed(new RelayFault("unavailable", $"The environment '{call.Environment}' could not be opened.")));
            return null;
        }
    }

    /// <summary>One environment's composition: the drayage storage and the relay dispatchers, its boot run.</summary>
    private async Task<Environment> OpenAsync(string name)
    {
        var database = $"{options.Product}_{name}_drayage";
        var services = new ServiceCollection();
        services.AddDrayageStorage(options.Mongo, database);
        services.AddDrayageRelayDispatchers();
        foreach (var dispatcher in PlatformRelay.Dispatchers())
            services.AddSingleton(dispatcher);
        var provider = services.BuildServiceProvider();
        // The install marks go into the environment's own database, so a restart finds it installed and seeds
        // nothing twice.
        await ModuleBoot.RunAsync(provider.GetServices<IModuleBoot>(), new MongoInstallRecord(options.Mongo, _ => database));
        var router = new RelayRouter(provider.GetServices<IRelayDispatcher>(),
            (call, e) => Console.Error.WriteLine($"[install-host] relay {call.Module}/{call.Port}.{call.Method} ({call.Environment}) failed: {e}"));
        Console.WriteLine($"[install-host] relay: environment '{name}' over database {database}, {router.Routes.Count()} methods");
        return new Environment(provider, router);
    }

    private static async Task WriteAsync(HttpContext context, int status, RelayReply reply)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.Body.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply, RelayJson.Default.RelayReply), context.RequestAborted);
    }
}
