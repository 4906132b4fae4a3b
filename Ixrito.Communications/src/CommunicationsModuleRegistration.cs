/*
 * Registers the communications application services, then adds the hosted module and settings
 * contributor to their enumerable service sets. TryAddEnumerable skips an entry whose
 * implementation type is already registered.
 */
using Ixrito.Communications.Application.Messages;
using Ixrito.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Communications;

public static class CommunicationsModuleRegistration
{
    public static IServiceCollection AddCommunicationsModule(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        Ixrito.Communications.Application.CommunicationsServiceRegistration.AddCommunicationsServices(services);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedModule, CommunicationsHostedModule>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISettingsContributor, CommunicationsSettingsContributor>());
        // Resolving the concrete type returns the same instance that is registered as
        // IHostedModule. Single throws if there is none, or more than one.
        services.TryAddSingleton(sp => sp.GetServices<IHostedModule>().OfType<CommunicationsHostedModule>().Single());
        return services;
    }
}
