using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Administration.Application;

/// <summary>
/// Registers the administration services.
///
/// The platform sources default to <see cref="NoPlatform"/>, which
/// answers "not connected", so a host that has not bound a source
/// reports that instead of standing in a number and calling it real.
/// </summary>
public static class AdministrationServiceRegistration
{
    public static IServiceCollection AddAdministrationServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAddSingleton rather than Add: when the source binds its
        // implementation first, this does not come along behind it and
        // overwrite the real thing with the fake.
        services.TryAddSingleton<NoPlatform>();
        // Each interface resolves the one NoPlatform singleton rather than its own copy, and each
        // is skipped separately when a host has already bound that interface.
        services.TryAddSingleton<IPlatformStatus>(static sp => sp.GetRequiredService<NoPlatform>());
        services.TryAddSingleton<IEnvironmentAdmin>(static sp => sp.GetRequiredService<NoPlatform>());
        services.TryAddSingleton<IAdminDirectory>(static sp => sp.GetRequiredService<NoPlatform>());
        services.TryAddSingleton<IApiKeys>(static sp => sp.GetRequiredService<NoPlatform>());
        services.TryAddSingleton<ISecurityAdmin>(static sp => sp.GetRequiredService<NoPlatform>());
        services.TryAddSingleton<IHealthSource, NoHealthSource>();
        services.TryAddSingleton<IAdminNotifier, NoAdminNotifier>();
        services.TryAddSingleton<IEnvironmentMemory, NoEnvironmentMemory>();
        services.TryAddSingleton<ISignIn, NoSignIn>();

        // These, the session and the context are skipped too if the host already registered them,
        // so a host's own version is kept.
        services.TryAddSingleton<HubSources>();
        services.TryAddSingleton<EnvironmentsService>();
        services.TryAddSingleton<SecurityService>();

        // The clock is an input, not something the session reaches for
        // itself — so that a test can say when an attempt happened
        // instead of waiting for one.
        services.TryAddSingleton(TimeProvider.System);
        // Singleton, so Current is shared by every caller in the process; the last open or sign-in
        // overwrites it.
        services.TryAddSingleton<AdministrationSession>();
        services.TryAddSingleton<EnvironmentContext>();

        // Returns the same collection so calls can be chained; calling this twice adds nothing the
        // second time.
        return services;
    }
}
