/*
 * Wires the Data Factory application layer into a dependency injection container, registering each
 * service as a singleton. Each store interface is resolved from the one DataFactoryStores
 * instance, so the services share the same stores. Because every registration uses TryAdd,
 * anything already registered for a type is kept, letting a host substitute its own store,
 * endpoint probe or activity runner by registering it before this call.
 */
using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.Datasets;
using Ixrito.DataFactory.Application.Home;
using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Notebooks;
using Ixrito.DataFactory.Application.Pipelines;
using Ixrito.DataFactory.Application.Triggers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.DataFactory.Application;

public static class DataFactoryServiceRegistration
{
    public static IServiceCollection AddDataFactoryServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // GetRequiredService throws when any store is first resolved unless DataFactoryStores is
        // itself registered in the container; each lambda runs only when its interface is first
        // requested.
        services.TryAddSingleton<IPipelineStore>(sp => sp.GetRequiredService<DataFactoryStores>().Pipelines);
        services.TryAddSingleton<IPipelineGraphStore>(sp => sp.GetRequiredService<DataFactoryStores>().Graphs);
        services.TryAddSingleton<IDatasetStore>(sp => sp.GetRequiredService<DataFactoryStores>().Datasets);
        services.TryAddSingleton<ILinkedServiceStore>(sp => sp.GetRequiredService<DataFactoryStores>().LinkedServices);
        services.TryAddSingleton<ITriggerStore>(sp => sp.GetRequiredService<DataFactoryStores>().Triggers);
        services.TryAddSingleton<IAlertStore>(sp => sp.GetRequiredService<DataFactoryStores>().Alerts);
        services.TryAddSingleton<IMonitoringStore>(sp => sp.GetRequiredService<DataFactoryStores>().Monitoring);
        services.TryAddSingleton<INotebookStore>(sp => sp.GetRequiredService<DataFactoryStores>().Notebooks);
        // A factory is used because delivery is optional: GetService yields null when no
        // IAlertDelivery is registered, while the alert store must resolve.
        services.TryAddSingleton(sp => new AlertService(sp.GetRequiredService<IAlertStore>(), sp.GetService<IAlertDelivery>()));
        services.TryAddSingleton<DatasetService>();
        services.TryAddSingleton<IEndpointProbe, TcpEndpointProbe>();
        services.TryAddSingleton<LinkedServiceService>();
        services.TryAddSingleton<IActivityRunner, NoActivityRuntime>();
        services.TryAddSingleton<PipelineExecutor>();
        services.TryAddSingleton<RunLauncher>();
        services.TryAddSingleton<MonitoringService>();
        services.TryAddSingleton<NotebookService>();
        services.TryAddSingleton<PipelineService>();
        services.TryAddSingleton<PipelineGraphService>();
        services.TryAddSingleton<TriggerService>();
        services.TryAddSingleton<HomeService>();

        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
