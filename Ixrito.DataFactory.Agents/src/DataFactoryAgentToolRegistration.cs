/*
 * Adds the Data Factory agent toolset to the dependency-injection container as one more
 * IAgentToolSource. The toolset is a singleton whose factory pulls the five Application services
 * from the provider. Those services must be registered separately, or the first resolution throws.
 */
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Pipelines;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.DataFactory.Agents;

/// <summary>The Agents plugin's Data Factory contribution.</summary>
public static class DataFactoryAgentToolRegistration
{
    /// <summary>
    /// Registers this plugin's tools as an <see cref="IAgentToolSource"/>.
    /// <c>TryAddEnumerable</c> makes the registration idempotent.
    /// </summary>
    public static IServiceCollection AddDataFactoryAgentTools(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAddEnumerable skips the add when an IAgentToolSource with implementation type
        // DataFactoryToolset is already registered, so repeat calls leave a single toolset. The
        // factory runs on first resolution, not here.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAgentToolSource, DataFactoryToolset>(sp =>
            new DataFactoryToolset(
                sp.GetRequiredService<PipelineService>(),
                sp.GetRequiredService<MonitoringService>(),
                sp.GetRequiredService<AlertService>(),
                sp.GetRequiredService<LinkedServiceService>(),
                sp.GetRequiredService<RunLauncher>())));

        return services;
    }
}
