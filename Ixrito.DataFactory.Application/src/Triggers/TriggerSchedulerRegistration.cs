using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>Opt-in wiring of the trigger scheduler as a hosted service.</summary>
public static class TriggerSchedulerRegistration
{
    /// <summary>Adds the scheduler, its options, the clock, and the
    /// TriggerSchedulerService background service — TryAdd throughout, so a
    /// host that registered its own options/clock keeps them.</summary>
    public static IServiceCollection AddDataFactoryScheduler(
        this IServiceCollection services, TriggerSchedulerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Options passed here are dropped if the host already registered options.
        services.TryAddSingleton(options ?? TriggerSchedulerOptions.Default);
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<TriggerScheduler>();
        services.TryAddSingleton<TriggerSchedulerService>();
        // The hosted-service entry resolves the registered singleton, so the host runs the same
        // instance that callers resolve, Ticks included. TryAddEnumerable keeps repeated calls
        // from starting two loops.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, TriggerSchedulerService>(
            provider => provider.GetRequiredService<TriggerSchedulerService>()));
        return services;
    }
}
