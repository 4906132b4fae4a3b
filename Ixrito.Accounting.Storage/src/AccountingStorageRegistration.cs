using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Application;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// The Mongo adapters behind Accounting's ports, installed into the host's DI, together with the
/// database selection and the module boot that provisions them.
/// </summary>
public static class AccountingStorageRegistration
{
    /// <summary>
    /// The database-selection tag this module reads its name under.
    /// </summary>
    public const string Module = "accounting";

    /// <param name="database">The database name supplied by the composition root; when absent, the
    /// module's default selection is used — see <see cref="DatabaseSelection.For"/>.</param>
    /// <param name="seed">The sample ledger a fresh database is loaded from — validated against
    /// <see cref="StarterLedgers"/> here, so an unknown one fails at startup.</param>
    public static IServiceCollection AddAccountingStorage(this IServiceCollection services, string connectionString, string? database = null, string? seed = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Whitespace-only connection strings are rejected here, before anything is registered.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // A null seed skips the check and seeding. Any other value must resolve, or startup fails
        // with the embedded ledger ids listed.
        if (seed != null && StarterLedgers.Resolve(seed, []) == null)
            throw new ArgumentException($"No sample ledger '{seed}' ships with Accounting. Shipped: {string.Join(", ", [.. StarterLedgers.Embedded.Select(t => t.Id)])}.", nameof(seed));

        // An empty name counts as absent and falls back to the module default. Any non-empty name,
        // even all spaces, is tagged Configured.
        var selection = (database is { Length: > 0 }) ? new DatabaseSelection(Module, database, DatabaseNameSource.Configured) : DatabaseSelection.For(Module);
        services.AddDatabaseSelection(selection);

        // TryAdd: the first registration in a host wins.
        services.TryAddSingleton<IBook>(_ => new MongoBook(connectionString, selection.Name));
        // Both stores and the boot below use selection.Name, so indexes are built in the database
        // the adapters read.
        services.TryAddSingleton<ISettlementStore>(_ => new MongoSettlementStore(connectionString, selection.Name));

        // TryAddEnumerable keys on the implementation type, so a second call adds no second
        // AccountingBoot.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IModuleBoot>(new AccountingBoot(connectionString, selection.Name, seed)));

        return services;
    }
}
