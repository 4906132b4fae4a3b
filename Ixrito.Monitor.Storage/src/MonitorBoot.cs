namespace Ixrito.Monitor.Storage;

using Ixrito.Application;
using Ixrito.Monitor.Application;

/// <summary>
/// The module boot for the monitor (ADR 0015).
/// </summary>
/// <remarks>
/// <para>
/// This boot creates the indexes the fault store's queries need and has nothing to seed. It drives
/// the fault store's own method, so the schema the boot creates is the schema the store reads, by
/// construction.
/// </para>
/// <para>
/// The boot does not describe a schema of its own but invokes
/// <c>MongoFaultStore.EnsureIndexesAsync</c>. The retention horizon it passes comes from the
/// <see cref="MonitorBootOptions"/> it was given.
/// </para>
/// </remarks>
public sealed class MonitorBoot : IModuleBoot
{
    private readonly string _connectionString;
    private readonly string _database;
    private readonly MonitorBootOptions _options;

    /// <summary>
    /// A boot for the monitor module, on <paramref name="connectionString"/>.
    /// </summary>
    /// <param name="connectionString">The MongoDB connection string.</param>
    /// <param name="database">The database this module's collections live in.</param>
    /// <param name="options">What bootstrap does.</param>
    public MonitorBoot(string connectionString, string database, MonitorBootOptions options)
    {
        // The values are stored as given and checked nowhere here; the store is built only when
        // EnsureSchemaAsync runs, so a bad connection string surfaces at boot, not at
        // registration.
        _connectionString = connectionString;
        _database = database;
        // The retention horizon is read from these options each time the schema is ensured, so the
        // index the store reads is built from the same value the host configured.
        _options = options;
    }

    /// <inheritdoc />
    public string Module => "monitor";

    /// <inheritdoc />
    public Task EnsureSchemaAsync(CancellationToken ct = default) =>
        new MongoFaultStore(_connectionString, _database, null).EnsureIndexesAsync(_options.FaultRetention, ct);

    /// <inheritdoc />
    public Task<SeedReport> SeedAndReportAsync(CancellationToken ct = default) =>
        Task.FromResult(SeedReport.Nothing);
}
