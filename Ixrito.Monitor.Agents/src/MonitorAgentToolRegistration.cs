/*
 * Registers MonitorToolset as one of possibly several IAgentToolSource singletons. It is built
 * from FaultService, IFaultStore and TimeProvider taken from the container, and the first two must
 * be registered elsewhere.
 */
namespace Ixrito.Monitor.Agents;

using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Monitor.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

/// <summary>Registers the monitor agent's MCP tool source.</summary>
public static class MonitorAgentToolRegistration
{
    public static IServiceCollection AddMonitorAgentTools(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // An existing TimeProvider registration takes precedence over the system clock.
        services.TryAddSingleton(TimeProvider.System);
        // Repeat calls add no second toolset.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAgentToolSource, MonitorToolset>(sp =>
            new MonitorToolset(
                sp.GetRequiredService<FaultService>(),
                sp.GetRequiredService<IFaultStore>(),
                sp.GetRequiredService<TimeProvider>())));
        return services;
    }
}
