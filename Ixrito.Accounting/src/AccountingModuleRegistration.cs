using Ixrito.Accounting.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Accounting;

/// <summary>
/// The composition-root methods for the accounting surface: services
/// first, then the module.
/// </summary>
public static class AccountingModuleRegistration
{
    /// <summary>
    /// Registers services before the module so anything the module resolves at activation already
    /// exists. TryAdd forms keep a second call from adding a second module instance.
    /// </summary>
    public static IServiceCollection AddAccountingModule(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        AccountingServiceRegistration.AddAccountingServices(services);
        // Two paths see the module: the generic IEnumerable<IHostedModule>
        // and the concrete AccountingHostedModule. The activator returns
        // one instance whichever path asks.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedModule, AccountingHostedModule>());
        // Resolving the concrete type through the enumerable keeps one singleton; a plain
        // TryAddSingleton<AccountingHostedModule>() would build a second instance.
        services.TryAddSingleton<AccountingHostedModule>(
            sp => sp.GetServices<IHostedModule>().OfType<AccountingHostedModule>().Single());
        return services;
    }
}
