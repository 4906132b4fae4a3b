using Ixrito.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace BriraBex.Application;

/// <summary>
/// Signing in to an install: the Entra application its connection names, with this profile's own token
/// cache, and the one session a composition's data modules ride on.
/// </summary>
public static class InstallSignIn
{
    /// <summary>The name the client gives itself to the sign-in service.</summary>
    public const string ClientName = "BriraBex";

    /// <summary>Where the system browser hands the sign-in back: any port on this machine.</summary>
    public const string RedirectUri = "http://localhost";

    /// <summary>The token cache's folder under a profile.</summary>
    public const string CacheFolder = "msal";

    /// <summary>The sign-in options of <paramref name="connection"/>, cached in this profile's folder.</summary>
    public static SignInOptions Options(InstallConnection connection, DrayageAppOptions options)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(options);
        return new SignInOptions(
            connection.ClientId,
            connection.Authority,
            RedirectUri,
            ClientName,
            connection.Scopes,
            Path.Combine(options.DataDir, CacheFolder),
            "msal.cache",
            "com.ixrito.signin");
    }

    /// <summary>Registers <paramref name="session"/> as the composition's sign-in and token source.</summary>
    public static void Register(IServiceCollection services, MsalSignInSession session)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(session);
        services.AddSingleton(session);
        services.AddSingleton<IAccessTokenSource>(session);
    }

    /// <summary>
    /// The composition's session for <paramref name="connection"/>: the one already registered (the start
    /// flow's signed-in session, or an earlier module's), else a new one, registered here.
    /// </summary>
    public static MsalSignInSession SessionFor(IServiceCollection services, InstallConnection connection,
        DrayageAppOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (services.LastOrDefault(d => d.ServiceType == typeof(MsalSignInSession)
                && d.ImplementationInstance is MsalSignInSession)?.ImplementationInstance is MsalSignInSession held)
        {
            return held;
        }
        var session = new MsalSignInSession(Options(connection, options));
        Register(services, session);
        return session;
    }
}
