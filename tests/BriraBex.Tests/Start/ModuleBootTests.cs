/*
 * Runs ModuleBoot.RunAsync over in-memory install records and boots to check its seeding rules.
 * Seed steps run once and are recorded, and a step added after install runs on the next boot only
 * if it is marked for validation. A mark write that throws comes back in the result instead of
 * escaping. A schema step that never finishes ends in TimeoutException.
 */
using Ixrito.Application;

namespace BriraBex.Tests.Start;

public sealed class ModuleBootTests
{
    /// <summary>
    /// Marks are keyed by module and steps by "module/step", so writing the same step again
    /// replaces its entry rather than adding one.
    /// </summary>
    private sealed class Record : IInstallRecord
    {
        public readonly Dictionary<string, InstallMark> Marks = new();
        public readonly Dictionary<string, InstallMark> Steps = new();

        public Task<InstallMark?> ReadAsync(string module, CancellationToken ct = default) =>
            Task.FromResult(Marks.GetValueOrDefault(module));

        public Task<bool> WriteAsync(InstallMark mark, CancellationToken ct = default)
        {
            Marks[mark.Module] = mark;
            return Task.FromResult(true);
        }

        public bool KeepsSteps => true;

        public Task<IReadOnlyList<InstallMark>> ReadStepsAsync(string module, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<InstallMark>>(Steps.Values.Where(s => s.Module == module).ToList());

        public Task<bool> WriteStepAsync(InstallMark mark, CancellationToken ct = default)
        {
            Steps[mark.Module + "/" + mark.Step] = mark;
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Schemas counts EnsureSchemaAsync calls, and SeedSteps is settable so the test can add steps
    /// between runs.
    /// </summary>
    private sealed class Boot(params SeedStep[] steps) : IModuleBoot
    {
        public int Schemas;
        public string Module => "orders";
        public Task EnsureSchemaAsync(CancellationToken ct = default) { Schemas++; return Task.CompletedTask; }
        public IReadOnlyList<SeedStep> SeedSteps { get; set; } = steps;
    }

    [Fact]
    public async Task Seed_steps_run_once_and_are_recorded()
    {
        var runs = new List<string>();
        // Each step appends its name to runs and reports one row count under its own name.
        SeedStep Step(string name, int rows, bool implied = false, bool validate = true) =>
            new(name, _ => { runs.Add(name); return Task.FromResult(SeedReport.Of((name, rows))); }, implied, validate);
        var boot = new Boot(Step("chart", 3, implied: true), Step("codes", 2));
        var record = new Record();

        var first = Assert.Single(await ModuleBoot.RunAsync([boot], record));
        Assert.False(first.Skipped);
        Assert.True(first.Recorded);
        // The total is the sum of both steps' rows: 3 + 2 = 5.
        Assert.Equal(5, first.Report!.Total);
        Assert.Equal(["chart", "codes"], runs);
        // Only "codes" gets a step record; "chart" is implied, so it runs and counts in the mark
        // but stores no step.
        Assert.Equal(["orders/codes"], record.Steps.Keys);
        Assert.Equal(5, record.Marks["orders"].Wrote.Values.Sum());

        // Installed: nothing runs again, but a step added since is validated on open.
        boot.SeedSteps = [.. boot.SeedSteps, Step("terminals", 1), Step("overlap", 1, validate: false)];
        var second = Assert.Single(await ModuleBoot.RunAsync([boot], record));
        // On the second boot only "terminals" runs: "chart" and "codes" are already installed and
        // "overlap" is not validated.
        Assert.Equal(["chart", "codes", "terminals"], runs);
        Assert.Equal(["terminals"], second.Steps.Where(s => s.Ran).Select(s => s.Step));
        // The schema is ensured on each run that is not skipped, twice so far.
        Assert.Equal(2, boot.Schemas);

        // Once "terminals" is recorded, a third boot reports the module as skipped.
        Assert.True(Assert.Single(await ModuleBoot.RunAsync([boot], record)).Skipped);
    }

    [Fact]
    public async Task A_failed_mark_is_reported_not_thrown_and_a_slow_schema_times_out()
    {
        // ReadAsync returns null, so the module looks uninstalled, and WriteAsync throws
        // IOException("disk full").
        var record = new FailingRecord();
        var seed = Assert.Single(await ModuleBoot.RunAsync([new Boot()], record));
        Assert.False(seed.Recorded);
        Assert.Contains("disk full", seed.Unmarked);
        Assert.Contains("unmarked", seed.ToString());

        // The boot runs with a null record and a 50 ms schema timeout, and SlowBoot's delay only
        // ends when its token is cancelled.
        await Assert.ThrowsAsync<TimeoutException>(() => ModuleBoot.RunAsync(
            [new SlowBoot()], null, schemaTimeout: TimeSpan.FromMilliseconds(50)));
    }

    private sealed class FailingRecord : IInstallRecord
    {
        public Task<InstallMark?> ReadAsync(string module, CancellationToken ct = default) => Task.FromResult<InstallMark?>(null);
        public Task<bool> WriteAsync(InstallMark mark, CancellationToken ct = default) => throw new IOException("disk full");
    }

    private sealed class SlowBoot : IModuleBoot
    {
        public string Module => "slow";
        public Task EnsureSchemaAsync(CancellationToken ct = default) => Task.Delay(Timeout.Infinite, ct);
    }
}
