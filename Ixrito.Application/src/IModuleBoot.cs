namespace Ixrito.Application;

/// <summary>
/// A module boot handler: everything that must happen before the module serves
/// its first request. Each module owns exactly one of these (doc/production.md
/// §4.4) and the host runs them all at startup — it never knows the schema.
/// </summary>
public interface IModuleBoot
{
    /// <summary>Names this handler in logs.</summary>
    string Module { get; }

    /// <summary>Applies every database change the module needs, idempotently (§4.12).</summary>
    Task EnsureSchemaAsync(CancellationToken ct = default);

    /// <summary>
    /// Writes the module's production starting data (doc/production.md §2.6).
    /// Idempotent — it writes only missing desired rows and never touches a row
    /// someone edited, so it may run on every start. The default writes nothing,
    /// for modules with no default data.
    /// </summary>
    Task SeedAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Runs the seed and returns what it wrote, keyed by table. A module that has
    /// not been rewritten yet returns <see cref="SeedReport.Unreported"/> — the
    /// boot logs and records that honestly instead of inventing an empty report,
    /// which would read as "nothing to do" when the truth is "not measured".
    /// </summary>
    async Task<SeedReport> SeedAndReportAsync(CancellationToken ct = default)
    {
        // The seed runs before anything is reported, so an exception or cancellation here
        // propagates and no report is produced. A module that overrides only SeedAsync still has
        // its seed run through this path.
        await SeedAsync(ct).ConfigureAwait(false);
        // Unreported and Nothing both carry an empty dictionary, so only IsReported tells "not
        // measured" from "wrote nothing". A check on Written.Count alone reads this default as a
        // finished seed with nothing to do.
        return SeedReport.Unreported;
    }

    /// <summary>
    /// The module's install, broken into the steps an operator can reason about
    /// (doc/production.md §2.8). One entry per thing <see cref="SeedAsync"/> does.
    /// Empty until a module break it down — running it returns no outcomes, so the
    /// path watch names the work it cannot see rather than claiming it done.
    /// </summary>
    IReadOnlyList<SeedStep> SeedSteps => Array.Empty<SeedStep>();
}

/// <summary>
/// One step of a module's install (doc/production.md §2.8). <see cref="RunAsync"/>
/// does the work against the module's own database and reports what it wrote;
/// <see cref="ImpliedByModuleMark"/> names the case where the module-level claim
/// speaks for it without running it.
/// </summary>
public sealed record SeedStep(
    string Name,
    Func<CancellationToken, Task<SeedReport>> RunAsync,
    /// <summary>
    /// True when the step writes rows only that one caller may write, so the
    /// module-level mark speaks for it without a step row of its own — skipping
    /// the step cannot resolve an install the module mark already claims done.
    /// </summary>
    bool ImpliedByModuleMark = false,
    /// <summary>
    /// True when the step is run on a module already marked installed whose record has no row
    /// for it yet (a step added since the install); false keeps such a module's step untouched.
    /// </summary>
    bool ValidateOnOpen = true);

/// <summary>
/// What one step of an install did, as the install record keeps it
/// (doc/production.md §2.8).
/// </summary>
public sealed record StepOutcome(string Step, SeedReport Report, bool Implied = false)
{
    /// <summary>False for a step a prior claim already names.</summary>
    public bool Ran => Report is not null;
}

/// <summary>
/// What a seed wrote into the module's database: row counts keyed by table.
/// </summary>
/// <remarks>
/// The final release log is JSON Lines, and it was gutted — six of seven rows
/// carried only the version. The per-table counts were logged while the seed ran
/// and then dropped, because the seed returned nothing to put in the record
/// (doc/production.md §2.8, and docs/beta/install-logs.md names the missing
/// counts directly).
///
/// A seed that cannot say what it did writes the step mark with no counts, or
/// writes none and honestly says so: a mark with nothing in it looks exactly the
/// same as "seeded, and there was nothing to seed".
/// </remarks>
public sealed record SeedReport(IReadOnlyDictionary<string, int> Written)
{
    /// <summary>A module that seeds nothing: no tables, no counts.</summary>
    public static SeedReport Nothing { get; } = new(new Dictionary<string, int>());

    /// <summary>
    /// A module whose seed has NOT been rewritten to report what it does. The
    /// implicit base for <c>IModuleBoot.SeedAndReportAsync</c> — it says "no claim"
    /// rather than asserting "seeded and wrote nothing", which is exactly the kind
    /// of mark this record distrusts.
    /// </summary>
    public static SeedReport Unreported { get; } =
        new(new Dictionary<string, int>()) { IsReported = false };

    /// <summary>True when the seed reports its counts; false when it does not.</summary>
    public bool IsReported { get; init; } = true;

    /// <summary>
    /// Total is 0 for Nothing and for Unreported alike, so it cannot tell them apart. For example,
    /// Of(("categories", 2), ("topics", 1)) gives 3. The int Sum is checked, so counts whose sum
    /// passes int.MaxValue throw OverflowException rather than wrapping.
    /// </summary>
    public int Total => Written.Values.Sum();

    /// <summary>
    /// ToDictionary throws ArgumentException when a table appears twice, so each table must be
    /// listed once with its summed count. The comparer is ordinal, so "Topics" and "topics" are
    /// separate keys. A call with no rows gives an empty report with IsReported true, the same
    /// claim as Nothing. The resulting ToString order is not guaranteed to follow the argument
    /// order.
    /// </summary>
    public static SeedReport Of(params (string table, int count)[] rows) =>
        new(rows.ToDictionary(r => r.table, r => r.count, StringComparer.Ordinal));

    /// <summary>"forum 2 categories, 1 topic, 1 profile, 1 setting", or "nothing".</summary>
    public override string ToString() => !IsReported
        ? "unreported"
        : Written.Count == 0
            ? "nothing"
            : string.Join(", ", Written.Select(w => $"{w.Value} {w.Key}"));
}

/// <summary>
/// The per-module marker in <c>Ixrito_Production</c> that the seed already ran
/// (doc/production.md §2.5). Keyed by module, not by version: the file it replaces
/// was a bare timestamp that knew nothing was stale, and the content files' own
/// stamps (<c>forum.json</c>'s start version) version nothing either. The module
/// releases independently of the app, and content is edited in place, so the claim
/// lives with the module and says what the seed actually wrote.
/// </summary>
public sealed record InstallMark(
    string Module,
    DateTimeOffset SeededAt,
    string Version,
    IReadOnlyDictionary<string, int> Wrote)
{
    /// <summary>
    /// The step this row records, or <c>null</c> for the module-level claim
    /// (doc/production.md §2.8). The row stays a row: upsert by (Module, Step), so
    /// a re-seed replaces the same step's row rather than appending its own.
    /// </summary>
    public string? Step { get; init; }
}

/// <summary>
/// Reads and records install marks. The implementation owns its storage: the
/// current one keeps a single <c>ProductionInstall</c> tile in
/// <c>Ixrito_Production</c>, and that table must stay seeded by nobody so the
/// <c>infrastructure/create-database.ps1 -DropProduction</c> reset clears it.
/// </summary>
public interface IInstallRecord
{
    /// <summary>The module's module-level claim — its row with no step.</summary>
    Task<InstallMark?> ReadAsync(string module, CancellationToken ct = default);
    /// <summary>
    /// This records the module-level claim that ReadAsync reads back. Step rows go through
    /// WriteStepAsync instead, whose default writes nothing and returns false, so a record that
    /// keeps no steps never stores them.
    /// </summary>
    Task<bool> WriteAsync(InstallMark mark, CancellationToken ct = default);

    /// <summary>
    /// True when this record keeps the step rows WHOLE: a record that can hold the
    /// whole set lets the step resume honor the rows it wrote and RETIRE the ones a
    /// changed <see cref="IModuleBoot.SeedSteps"/> no longer names
    /// (doc/production.md §2.8). A record that keeps only a scalar has no whole set
    /// to retire from, so the engine runs each step at its own granularity instead —
    /// it never treats a changed step list as a reshaped record.
    /// </summary>
    bool KeepsSteps => false;

    /// <summary>Every step row the module has, oldest first; empty when none.</summary>
    Task<IReadOnlyList<InstallMark>> ReadStepsAsync(
        string module, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<InstallMark>>(Array.Empty<InstallMark>());

    /// <summary>Upserts one step's row, keyed by <see cref="InstallMark.Step"/>.</summary>
    Task<bool> WriteStepAsync(InstallMark mark, CancellationToken ct = default) =>
        Task.FromResult(false);
}
