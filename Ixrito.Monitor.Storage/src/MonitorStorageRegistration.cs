namespace Ixrito.Monitor.Storage;

using Ixrito.Application;
using Ixrito.Monitor.Application;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

/// <summary>
/// Registers the monitor module's services and its module boot.
/// </summary>
/// <remarks>
/// <para>
/// This is the one place the module's name — and so the key its database selection is made
/// under — is written down for runtime code.
/// </para>
/// <para>
/// A host serving the monitor's surface must register this before resolving the fault surface.
/// A host that does not serve those pages leaves <see cref="IFaultStore"/> unregistered, which the
/// surface reads as "not here" (ADR 0016).
/// </para>
/// <para>
/// Registration is <c>TryAdd</c>, so an embedder may register its own implementations — test
/// doubles, say — first, instead of a database.
/// </para>
/// </remarks>
public static class MonitorStorageRegistration
{
    /// <summary>
    /// The module's name, under which its database is selected.
    /// </summary>
    public const string Module = "monitor";

    /// <param name="services">The container being configured.</param>
    extension(IServiceCollection services)
    {
        /// <summary>
        /// Registers the monitor module's services and its module boot.
        /// </summary>
        /// <param name="connectionString">The MongoDB connection string. Required.</param>
        /// <param name="database">
        /// The name of the MongoDB database this module's collections live in. When
        /// <see langword="null"/> or empty, the selection <c>DatabaseSelection.For</c> makes for the
        /// module is used instead.
        /// </param>
        /// <param name="boot">
        /// What the module boot this registers does when it runs. Defaults to
        /// <see cref="MonitorBootOptions.FromEnvironment"/>.
        /// </param>
        /// <returns>The service collection, for chaining.</returns>
        public IServiceCollection AddMonitorStorage(
            string connectionString,
            string? database = null,
            MonitorBootOptions? boot = null)
        {
            ArgumentNullException.ThrowIfNull(services);
            // The database name is optional, but the connection string is required and is checked
            // before any selection is recorded.
            ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

            // A given name is taken as it stands; without one, the module's own selection is used.
            DatabaseSelection selection = database is { Length: > 0 }
                ? new DatabaseSelection(Module, database, DatabaseNameSource.RecordStore)
                : DatabaseSelection.For(Module);

            // The selection is registered before the stores, so every store below uses the same
            // name the selection records.
            services.AddDatabaseSelection(selection);

            // Each store is built lazily on first resolve, from the connection string and the
            // selected name; a store registered earlier is kept.
            services.TryAddSingleton<IFaultStore>(
                _ => new MongoFaultStore(connectionString, selection.Name, null));

            services.TryAddSingleton<IAlertHistory>(
                _ => new MongoAlertHistory(connectionString, selection.Name));

            services.TryAddSingleton<IAlertThresholdStore>(
                _ => new MongoAlertThresholdStore(connectionString, selection.Name));

            services.TryAddSingleton<IFaultRetention>(
                _ => new MongoFaultRetention(connectionString, selection.Name));

            // TryAddEnumerable adds one MonitorBoot alongside other modules' boots, and skips it
            // if a MonitorBoot registration is already present, so calling this twice does not
            // boot twice.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IModuleBoot>(
                new MonitorBoot(connectionString, selection.Name, boot ?? MonitorBootOptions.FromEnvironment())));

            return services;
        }
    }
}
