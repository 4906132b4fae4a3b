using Ixrito.Application;
using Ixrito.Persistence;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// Provisions Accounting's storage at startup and contributes Accounting's seed steps to
/// <c>/setup/database</c>.
/// </summary>
public sealed class AccountingBoot : IModuleBoot
{
    /// <summary>
    /// The seed step that creates the contra account <c>1-1250</c>. A later module that posts against
    /// it names this step in its <see cref="SeedStep.DependsOn"/>.
    /// </summary>
    public const string ContraAccountStep = "contraAccount1-1250";

    private string connection, database;

    private string? template;

    /// <summary>
    /// A null seedTemplate turns seeding off: SeedAndReportAsync reports nothing and SeedSteps is
    /// empty.
    /// </summary>
    public AccountingBoot(string connectionString, string database, string? seedTemplate = null)
    {
        connection = connectionString;
        this.database = database;
        template = seedTemplate;
    }

    /// <summary>
    /// Same tag as AccountingStorageRegistration.Module.
    /// </summary>
    public string Module => "accounting";

    /// <inheritdoc/>
    public string? SeedTemplate => template;

    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        // A refused database name is a hard error: boot reports "misconfigured" rather than
        // silently pointing at the wrong book.
        var refusal = OneLedger.Refusal(this.database);
        if (refusal != null)
            throw new InvalidOperationException(refusal);

        // Reached only after the refusal check passes, so no indexes are ever built in a refused
        // database. Each store then builds its own indexes over the same connection and database.
        await new MongoBook(connection, database).EnsureIndexesAsync(ct).ConfigureAwait(false);

        await new MongoSettlementStore(connection, database).EnsureIndexesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a template this completes at once with SeedReport.Nothing and constructs no adapter.
    /// </summary>
    public Task<SeedReport> SeedAndReportAsync(CancellationToken ct = default) =>
        template == null ? Task.FromResult(SeedReport.Nothing) : new MongoBook(connection, database).SeedStarterAsync(template, ct);

    /// <summary>
    /// Accounting's share of <c>/setup/database</c>, in dependency order: the chart, the charge
    /// codes, and the contra account a later module can name in its own
    /// <see cref="SeedStep.DependsOn"/>.
    ///
    /// Nothing when no template ships.
    /// </summary>
    public IReadOnlyList<SeedStep> SeedSteps => template is { } t ? [
        new SeedStep("chart", ct => Book.SeedChartAsync(t, ct), true),
        new SeedStep("chargeCodes", ct => Book.SeedChargeCodesAsync(t, ct), true),
        new SeedStep(ContraAccountStep, ct => Book.EnsureTemplateAccountAsync(t, "1-1250", ct), false)
    ] : [];

    /// <summary>A fresh adapter over the configured connection and database.</summary>
    private MongoBook Book => new MongoBook(connection, database);
}
