using Ixrito.Monitor.Application;
using Ixrito.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Monitor;

/// <summary>Puts this module into the host's composition: its services,
/// <see cref="MonitorHostedModule"/> as an <see cref="IHostedModule"/>, and
/// <see cref="MonitorSettingsContributor"/> as an <see cref="ISettingsContributor"/>.</summary>
public static class MonitorModuleRegistration
{
	/// <summary>Additive (<c>TryAdd*</c>), so <see cref="MonitorHostedModule"/> never picks up
	/// a second module instance just because registration ran twice.</summary>
	public static IServiceCollection AddMonitorModule(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);
		services.AddMonitorServices();
		// TryAddEnumerable skips a descriptor with the same implementation type, so calling this
		// twice still yields one module.
		services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedModule, MonitorHostedModule>());
		services.TryAddEnumerable(ServiceDescriptor.Singleton<ISettingsContributor, MonitorSettingsContributor>());
		// Resolved from the *same* IHostedModule instance, so the host's navigation
		// and the Settings mount reach one shell rather than two.
		services.TryAddSingleton(sp => sp.GetServices<IHostedModule>().OfType<MonitorHostedModule>().Single());
		return services;
	}
}
