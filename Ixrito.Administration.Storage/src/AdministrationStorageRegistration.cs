using Ixrito.Administration.Application;
using Ixrito.Application;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Administration.Storage;

/// <summary>
/// Administration's persistence adapter. Ixrito holds no data, so this
/// doesn't touch MongoDB; it declares the database the operator configured for
/// Administration and can bind the five administration ports over
/// <see cref="PlatformAdminStore"/>, the one binding point the platform client
/// rides on.
/// </summary>
public static class AdministrationStorageRegistration
{
    /// <summary>The module id — also what the database-selection settings key on.</summary>
    public const string Module = "administration";

    /// <param name="connectionString">The MongoDB connection string — required by the core's contract, unused here: Ixrito stores no data.</param>
    /// <param name="database">
    /// The configured database name — empty selects
    /// <see cref="DatabaseSelection.For"/>.
    /// </param>
    public static IServiceCollection AddAdministrationStorage(
        this IServiceCollection services, string connectionString, string? database = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString, nameof(connectionString));

        // A null or empty name falls back to DatabaseSelection.For; any non-empty name is taken as
        // given.
        var selection = database is { Length: > 0 }
            ? new DatabaseSelection(Module, database, DatabaseNameSource.Default)
            : DatabaseSelection.For(Module);
        // The connection string is checked above but never passed on; only the selection is
        // registered.
        services.AddDatabaseSelection(selection);

        // Boot wiring.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IModuleBoot, AdministrationBoot>());

        return services;
    }

    /// <summary>
    /// The platform-API arm (SPEC-026): re-binds the five administration ports
    /// from <see cref="PlatformAdminStore"/> over the platform's typed client.
    /// The client is a factory so the caller hands over its HttpClient.
    /// </summary>
    public static IServiceCollection AddAdministrationPlatform(
        this IServiceCollection services, Func<IServiceProvider, HttpClient> client)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(client);

        // One store per container; RemoveAll drops any earlier registration.
        services.RemoveAll<PlatformAdminStore>();
        // The factory runs once, when the singleton is first resolved, so every port shares one
        // HttpClient.
        services.AddSingleton(sp => new PlatformAdminStore(client(sp)));

        // Call this after any other registration of these ports, since each Bind removes what came
        // before.
        Bind<IPlatformStatus>(services);
        Bind<IEnvironmentAdmin>(services);
        Bind<IAdminDirectory>(services);
        Bind<IApiKeys>(services);
        Bind<ISecurityAdmin>(services);
        return services;
    }

    /// <summary>
    /// Resolving any port returns the shared store, so the double cast throws InvalidCastException
    /// if it lacks that port.
    /// </summary>
    private static void Bind<TPort>(IServiceCollection services) where TPort : class
    {
        // Dropping earlier bindings keeps one implementation per port, so resolving one port never
        // yields an older adapter.
        services.RemoveAll<TPort>();
        services.AddSingleton<TPort>(sp => (TPort)(object)sp.GetRequiredService<PlatformAdminStore>());
    }
}
