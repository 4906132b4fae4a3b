using System.Net.Http;
using Ixrito.Drayage.Application;
using Ixrito.Identity;
using BriraBex.Application;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BriraBex;

/// <summary>
/// The native relay: brings this host an
/// <see cref="IDrayageClient"/> over <c>{data-api}/relay/{environment}/</c>,
/// behind a signed-in session; the <see cref="DrayageModules.Drayage"/>
/// module registers the client instead of the local drayage store.
/// </summary>
public static class DrayageDataApi
{
    /// <summary>
    /// Adds the relay client when the native host should go through the data
    /// service rather than its local profile store:
    ///
    /// - An installation connection is stored: its session and data address,
    ///   with the configured environment.
    /// - <c>host.dataApiUrl</c> is set: the plain relay, needing a
    ///   signin.json and an environment.
    ///
    /// Without either the host opens the store itself. A half-configured
    /// relay throws <see cref="InvalidOperationException"/>.
    /// </summary>
    public static bool TryAddClient(IServiceCollection services, CompositionContext context)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(context);

        // An installation: its published connection and its
        // signed-in session lead.
        var installed = InstallConnectionStore.Read(context.Options);
        // A stored installation connection leads; host.dataApiUrl is then not read.
        if (installed is not null)
        {
            // A connection without a valid environment throws rather than falling back to the
            // local store.
            var environment = Environment(context)
                ?? throw new InvalidOperationException(
                    $"Connected to {installed.Host} but no environment is chosen: set host.environment in the profile, or IXRITO_ENVIRONMENT.");
            return AddRelayClient(services,
                InstallSignIn.SessionFor(services, installed, context.Options),
                new Uri(installed.DataUrl.TrimEnd('/') + "/"),
                environment);
        }

        // host.dataApiUrl: the plain relay, a signin.json and an
        // environment the whole data path's own prerequisites.
        var dataApiUrl = context.HostSettings.Get("host.dataApiUrl");
        // Unset or blank means the local store opens; only a set value makes the checks below
        // fatal.
        if (string.IsNullOrWhiteSpace(dataApiUrl))
        {
            return false;
        }

        // PlatformAddress returns null for anything but https, or http on this machine.
        var dataApi = HostSettingKeys.PlatformAddress(dataApiUrl)
            ?? throw new InvalidOperationException("host.dataApiUrl is '" + dataApiUrl + "': an https address (or http on this machine) is required.");

        var signInConfiguration = SignInProfile.Read(context.Options.DataDir)
            ?? throw new InvalidOperationException(
                "host.dataApiUrl is set but the profile has no signin.json: the data API answers only a signed-in user.");

        var environment2 = Environment(context)
            ?? throw new InvalidOperationException(
                "host.dataApiUrl is set but no environment is: set host.environment in the profile, or IXRITO_ENVIRONMENT.");

        // The session is registered so the startup signs it in before any module loads.
        var session = new MsalSignInSession(SignInOptions.FromConfiguration(signInConfiguration));
        InstallSignIn.Register(services, session);
        return AddRelayClient(services, session, dataApi, environment2);
    }

    /// <summary>Registers the relay module client over one signed-in session —
    /// the plain relay path and an installation's both end here, so the two
    /// sources cannot drift into separate client wiring.</summary>
    private static bool AddRelayClient(IServiceCollection services,
        MsalSignInSession session, Uri dataApi, string environment)
    {
        // Every relay request carries the session's bearer token; the client is never disposed and
        // lives as long as the host.
        var http = new HttpClient(
            new BearerTokenHandler(session) { InnerHandler = new HttpClientHandler() });
        http.BaseAddress = dataApi;
        // The relay client addresses {dataApi}relay/{environment}/.
        var client = new Ixrito.Application.Relay.RelayClient(
            new Ixrito.Application.Relay.HttpRelayTransport(http, "relay/"), environment);
        DrayageClientRegistration.AddDrayageClient(services, client);
        // Always true, so a caller that reaches here has committed to the relay.
        return true;
    }

    /// <summary>
    /// The platform environment the store relay runs against: the process
    /// variable when set, otherwise the profile's, or null when the value is
    /// not a valid environment.
    /// </summary>
    public static string? Environment(CompositionContext context)
    {
        var fromVariables = (context.Variables ?? ProcessVariables.Environment).Get("IXRITO_ENVIRONMENT");
        // A set IXRITO_ENVIRONMENT overrides the profile even when it is invalid; an invalid
        // value yields null, not the profile's.
        var configured = !string.IsNullOrEmpty(fromVariables)
            ? fromVariables
            : context.HostSettings.Get("host.environment");
        // The trimmed value is returned, so " prod " configured gives "prod".
        return HostSettingKeys.IsValidEnvironment(configured) ? configured!.Trim() : null;
    }
}
