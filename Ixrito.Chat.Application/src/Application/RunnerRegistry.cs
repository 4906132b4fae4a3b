/*
 * Keeps an in-memory health record for each runner and turns those records into runner choices for
 * a set of projects. RefreshAsync probes each stored runner in turn and overwrites its entry,
 * while HealthOf and OptionsAsync only read the entries, so before the first refresh every runner
 * reads as NeverSeen. OptionsAsync gathers the folders of the requested projects and asks
 * RunnerReach.Refusal about each runner against them, pairing the answer with a note from
 * ReachNote.
 */
using System.Collections.ObjectModel;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

public sealed class RunnerRegistry
{
    private readonly IChatStore store;
    private readonly IRunnerProbe probe;
    private readonly TimeProvider clock;
    private readonly Dictionary<string, RunnerHealth> _health;

    public RunnerRegistry(IChatStore store, IRunnerProbe probe, TimeProvider clock)
    {
        this.store = store;
        this.probe = probe;
        this.clock = clock;
        _health = [];
    }

    public RunnerHealth HealthOf(string runnerId) =>
        _health.TryGetValue(runnerId, out var known) ? known : RunnerHealth.NeverSeen(runnerId);

    public async Task RefreshAsync(CancellationToken ct)
    {
        var runners = await store.ListRunnersAsync(ct).ConfigureAwait(false);
        foreach (var runner in runners)
        {
            var heard = await probe.DescribeAsync(runner, ct).ConfigureAwait(false);
            var previous = HealthOf(runner.Id);
            // A non-null probe answer records Up with the current time and uses its first item as
            // the reachable roots. A null answer keeps the previous record, including its
            // last-seen time and roots, and only changes the status to Down.
            _health[runner.Id] = heard is { } fact
                ? new RunnerHealth(runner.Id, RunnerStatus.Up)
                {
                    LastSeenUtc = clock.GetUtcNow().UtcDateTime,
                    ReachableRoots = fact.Item1,
                }
                : previous with { Status = RunnerStatus.Down };
        }
    }

    public async Task<IReadOnlyList<RunnerOption>> OptionsAsync(IReadOnlyList<string> projectIds, CancellationToken ct)
    {
        var runners = await store.ListRunnersAsync(ct).ConfigureAwait(false);
        var projects = await store.ListProjectsAsync(ct).ConfigureAwait(false);
        // Requested ids that match no stored project are ignored, and each folder of a matched
        // project becomes one need.
        var needs = projects
            .Where(p => projectIds.Contains(p.Id))
            .SelectMany(p => p.Folders.Select(f => new FolderNeed(p.Name, f.Path)))
            .ToList();

        var options = new List<RunnerOption>();
        options.AddRange(runners.Select(runner =>
        {
            var health = HealthOf(runner.Id);
            return new RunnerOption(runner.Id, runner.DisplayName, ReachNote(health),
                Ixrito.Chat.Storage.RunnerReach.Refusal(runner, health, needs));
        }));
        return new ReadOnlyCollection<RunnerOption>(options);
    }

    private static string ReachNote(RunnerHealth health) => health.Status switch
    {
        RunnerStatus.Unknown => "Not contacted yet.",
        RunnerStatus.Down => "Not answering — showing what it last reported.",
        _ when health.ReachableRoots.Count == 0 => "Answering, and reports no reachable folders.",
        _ => "Sees " + string.Join(", ", health.ReachableRoots) + ", as reported by the runner.",
    };
}
