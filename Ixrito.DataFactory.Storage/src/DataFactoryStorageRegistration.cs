/*
 * Wires datafactory storage into dependency injection. It first settles the database name: the
 * caller's override when one is given, otherwise the module default. It registers that selection,
 * then registers a DataFactoryStores singleton and a DataFactoryBoot, both built from the same
 * connection string and selected name.
 */
using Ixrito.Application;
using Ixrito.DataFactory.Application;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.DataFactory.Storage;

public static class DataFactoryStorageRegistration
{
    public const string Module = "datafactory";

    public static IServiceCollection AddDataFactoryStorage(
        this IServiceCollection services, string connectionString, string? database = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // An empty string falls back to the default just as null does; a whitespace-only name has
        // length, so it is used as given.
        var selection = database is { Length: > 0 }
            ? new DatabaseSelection(Module, database, DatabaseNameSource.CallerOverride)
            : DatabaseSelection.For(Module);
        services.AddDatabaseSelection(selection);

        // TryAddSingleton keeps any DataFactoryStores already registered, and this factory runs
        // only on first resolve.
        services.TryAddSingleton(_ =>
        {
            var stores = new FactoryStores(connectionString, selection.Name);
            return new DataFactoryStores(stores.Pipelines, stores.Graphs, stores.Datasets,
                stores.LinkedServices, stores.Triggers, stores.Alerts, stores.Monitoring,
                stores.Notebooks);
        });

        // TryAddEnumerable matches on implementation type, so calling this method twice still
        // yields one DataFactoryBoot.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IModuleBoot>(
            new DataFactoryBoot(connectionString, selection.Name)));

        return services;
    }
}
