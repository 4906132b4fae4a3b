using BriraBex.Application;
using Ixrito.Accounting.Storage;
using Ixrito.Communications.Application;
using Ixrito.Communications.Storage;
using Ixrito.DataFactory.Storage;
using Ixrito.Monitor.Storage;
using Ixrito.Communications.Application.Worker;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriraBex;

/// <summary>
/// Modules composed without a window of their own (OPERATING.md HOST-1): their stores, and the services
/// that work on them, for a client that files into them and for the service that runs them.
/// </summary>
public static class HeadlessModules
{
    /// <summary>Accounting's stores, with no sample ledger: the service creates them, the client seeds.</summary>
    public static readonly ModuleComposition AccountingStorage =
        new("accounting", (services, context) =>
        {
            var storage = context.StorageFor("accounting");
            AccountingStorageRegistration.AddAccountingStorage(services, storage.Connection, storage.Database);
        });

    /// <summary>Communications' services over its stores, and the worker that sends what is due.</summary>
    public static readonly ModuleComposition Communications =
        new("communications", (services, context) =>
        {
            CommunicationsServiceRegistration.AddCommunicationsServices(services);
            CommunicationsStorageFor(services, context);
            // The host runs the worker's passes on the options' cadence, once per composition.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, CommunicationsWorker>(sp =>
                new CommunicationsWorker(sp.GetRequiredService<WorkerPass>(), sp.GetRequiredService<CommunicationsWorkerOptions>(),
                    sp.GetService<TimeProvider>(), sp.GetService<ILogger<CommunicationsWorker>>())));
        });

    /// <summary>Data Factory's stores.</summary>
    public static readonly ModuleComposition DataFactoryStorage =
        new("datafactory", (services, context) =>
        {
            var storage = context.StorageFor("datafactory");
            DataFactoryStorageRegistration.AddDataFactoryStorage(services, storage.Connection, storage.Database);
        });

    /// <summary>Monitor's fault store, which is what lets a composition report faults.</summary>
    public static readonly ModuleComposition MonitorStorage =
        new("monitor", (services, context) =>
        {
            var storage = context.StorageFor("monitor");
            MonitorStorageRegistration.AddMonitorStorage(services, storage.Connection, storage.Database);
        });

    /// <summary>The communications store of this composition — the one the full and the headless
    /// communications modules both open.</summary>
    public static void CommunicationsStorageFor(IServiceCollection services, CompositionContext context)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(context);
        var storage = context.StorageFor("communications");
        CommunicationsStorageRegistration.AddCommunicationsStorage(services, storage.Connection, storage.Database);
    }
}
