using System.Reflection;

namespace Ixrito.Application;

/// <summary>
/// The seed/install engine: brings each module's schema up, runs its seed once (step by step
/// where the module breaks it into <see cref="IModuleBoot.SeedSteps"/>), and records what it wrote
/// in the <see cref="IInstallRecord"/> so the next start finds the module installed.
/// </summary>
public static class ModuleBoot
{
    /// <summary>Runs every boot in order and returns one <see cref="ModuleSeed"/> per module.</summary>
    /// <param name="installs">Where install marks are read and written; null keeps none, so every seed runs.</param>
    /// <param name="liveOnFirstBoot">True runs the seed even where the module is already marked installed.</param>
    /// <param name="time">The clock the marks are stamped with; the system clock when null.</param>
    /// <param name="schemaTimeout">How long one module's schema step may take; unbounded when null.</param>
    public static async Task<IReadOnlyList<ModuleSeed>> RunAsync(
        IEnumerable<IModuleBoot> boots,
        IInstallRecord? installs,
        bool liveOnFirstBoot = false,
        TimeProvider? time = null,
        CancellationToken ct = default,
        TimeSpan? schemaTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(boots);
        var clock = time ?? TimeProvider.System;
        var seeds = new List<ModuleSeed>();
        foreach (var boot in boots)
        {
            ct.ThrowIfCancellationRequested();
            await EnsureSchemaAsync(boot, schemaTimeout, ct).ConfigureAwait(false);
            seeds.Add(await SeedAsync(boot, installs, liveOnFirstBoot, clock, ct).ConfigureAwait(false));
        }
        return seeds;
    }

    private static async Task EnsureSchemaAsync(IModuleBoot boot, TimeSpan? timeout, CancellationToken ct)
    {
        if (timeout is not { } limit)
        {
            await boot.EnsureSchemaAsync(ct).ConfigureAwait(false);
            return;
        }
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(limit);
        try
        {
            await boot.EnsureSchemaAsync(bounded.Token).WaitAsync(limit, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is OperationCanceledException or TimeoutException)
        {
            throw new TimeoutException($"{boot.Module}: the schema step did not finish within {limit}.", ex);
        }
    }

    private static async Task<ModuleSeed> SeedAsync(
        IModuleBoot boot, IInstallRecord? installs, bool reseed, TimeProvider clock, CancellationToken ct)
    {
        var module = boot.Module;
        var mark = installs is null ? null : await installs.ReadAsync(module, ct).ConfigureAwait(false);
        var steps = boot.SeedSteps;
        var keptSteps = installs is { KeepsSteps: true } && steps.Count > 0
            ? (await installs.ReadStepsAsync(module, ct).ConfigureAwait(false))
                .Where(s => s.Step is not null).Select(s => s.Step!).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

        if (mark is not null && !reseed)
        {
            // Installed: only steps added since, that ask to be validated on open, still run.
            var pending = steps.Where(s => s.ValidateOnOpen && !s.ImpliedByModuleMark && !keptSteps.Contains(s.Name)).ToList();
            if (installs is not { KeepsSteps: true } || pending.Count == 0)
                return new ModuleSeed(module, null, mark);
            var (added, addedOutcomes, addedFault) = await RunStepsAsync(
                module, pending, NoneDone, installs, clock, ct).ConfigureAwait(false);
            return new ModuleSeed(module, added, mark, addedFault is null, addedFault) { Steps = addedOutcomes };
        }

        SeedReport report;
        IReadOnlyList<StepOutcome> outcomes = [];
        string? fault = null;
        if (steps.Count > 0)
        {
            // A step a prior run already recorded is not run again, unless a reseed was asked for.
            (report, outcomes, fault) = await RunStepsAsync(
                module, steps, reseed ? NoneDone : keptSteps, installs, clock, ct).ConfigureAwait(false);
        }
        else
        {
            report = await boot.SeedAndReportAsync(ct).ConfigureAwait(false);
        }

        if (installs is null)
            return new ModuleSeed(module, report, null) { Steps = outcomes };
        var recorded = false;
        try
        {
            recorded = await installs.WriteAsync(
                new InstallMark(module, clock.GetUtcNow(), VersionOf(boot), report.Written), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            fault ??= Summary(ex);
        }
        return new ModuleSeed(module, report, null, recorded && fault is null, fault) { Steps = outcomes };
    }

    private static async Task<(SeedReport Report, IReadOnlyList<StepOutcome> Outcomes, string? Fault)> RunStepsAsync(
        string module, IReadOnlyList<SeedStep> steps, IReadOnlySet<string> done, IInstallRecord? installs,
        TimeProvider clock, CancellationToken ct)
    {
        var outcomes = new List<StepOutcome>(steps.Count);
        var written = new Dictionary<string, int>(StringComparer.Ordinal);
        var reported = true;
        string? fault = null;
        foreach (var step in steps)
        {
            if (done.Contains(step.Name))
            {
                outcomes.Add(new StepOutcome(step.Name, null!));
                continue;
            }
            var report = await step.RunAsync(ct).ConfigureAwait(false);
            reported &= report.IsReported;
            foreach (var (table, count) in report.Written)
                written[table] = written.TryGetValue(table, out var sum) ? checked(sum + count) : count;
            outcomes.Add(new StepOutcome(step.Name, report, step.ImpliedByModuleMark));
            // A step the module mark speaks for keeps no row of its own.
            if (installs is not { KeepsSteps: true } || step.ImpliedByModuleMark) continue;
            try
            {
                await installs.WriteStepAsync(
                    new InstallMark(module, clock.GetUtcNow(), "", report.Written) { Step = step.Name }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                fault ??= Summary(ex);
            }
        }
        return (new SeedReport(written) { IsReported = reported }, outcomes, fault);
    }

    private static readonly IReadOnlySet<string> NoneDone = new HashSet<string>();

    private static string VersionOf(IModuleBoot boot)
    {
        var assembly = boot.GetType().Assembly;
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "";
    }

    private static string Summary(Exception ex) => $"{ex.GetType().Name}: {ex.Message}";
}
