/*
 * Implements the module boot step for the datafactory module. Schema setup builds a FactoryStores
 * from the connection string and database name and awaits its EnsureIndexesAsync; seeding finishes
 * at once and does nothing.
 */
using Ixrito.Application;
using Ixrito.DataFactory.Application;

namespace Ixrito.DataFactory.Storage;

/// <summary>
/// Boots the datafactory module: ensures indexes at startup and seeds nothing.
/// </summary>
public sealed class DataFactoryBoot : IModuleBoot
{
    private readonly string connectionString;
    private readonly string database;

    public DataFactoryBoot(string connectionString, string database)
    {
        this.connectionString = connectionString;
        this.database = database;
    }

    public string Module => DataFactoryStorageRegistration.Module;

    /// <summary>
    /// Each call builds its own FactoryStores, separate from the one behind the registered
    /// DataFactoryStores singleton.
    /// </summary>
    public Task EnsureSchemaAsync(CancellationToken ct = default) =>
        new FactoryStores(connectionString, database).EnsureIndexesAsync(ct);

    public Task SeedAsync(CancellationToken ct = default) => Task.CompletedTask;
}
