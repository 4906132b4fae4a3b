/*
 * Builds the Home dashboard snapshot from four queries that are awaited one after another: the
 * monitoring strip, recent runs, triggers and firing alerts. It then derives four summary cards,
 * the six newest runs and up to five upcoming triggers. Triggers without a next fire time are
 * dropped and the rest are sorted earliest first, so one ordered array feeds both the "Next
 * trigger" card and the upcoming list.
 */
namespace Ixrito.DataFactory.Application.Home;

using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Triggers;

/// <summary>Aggregates the Home dashboard from the monitoring, trigger and alert services.</summary>
public sealed class HomeService
{
    public static readonly TimeSpan MinRefreshInterval = TimeSpan.FromSeconds(30);

    private readonly MonitoringService _monitoring;
    private readonly TriggerService _triggers;
    private readonly AlertService _alerts;

    /// <summary>Creates the service over the monitoring, trigger and alert clients.</summary>
    public HomeService(MonitoringService monitoring, TriggerService triggers, AlertService alerts)
    {
        _monitoring = monitoring;
        _triggers = triggers;
        _alerts = alerts;
    }

    /// <summary>Loads the snapshot — four queries.</summary>
    public async Task<HomeSnapshot> LoadAsync(
        int servicesReachable,
        int servicesTotal,
        CancellationToken ct = default)
    {
        var strip = await _monitoring.StripAsync(servicesReachable, servicesTotal, ct).ConfigureAwait(false);
        IReadOnlyList<RunSummary> runs = await _monitoring.RunsAsync(ct).ConfigureAwait(false);
        IReadOnlyList<TriggerSummary> trigs = await _triggers.ListAsync(ct).ConfigureAwait(false);
        IReadOnlyList<Alert> firing = await _alerts.ListAsync(AlertFilter.Firing, ct).ConfigureAwait(false);
        var next = trigs
            .Where(t => t.NextFire is not null)
            .OrderBy(t => t.NextFire)
            .ToArray();

        // A card's note stays null when there is nothing to flag: no failures, every service
        // reachable, or no pending trigger, in which case the value shows a dash.
        var cards = new[]
        {
            new HomeCard("Runs today", strip.RunsToday.ToString(), strip.Failures == 0 ? null : $"{strip.Failures} failed"),
            new HomeCard("Rows moved", Compact(strip.RowsMoved), null),
            new HomeCard("Services", $"{strip.ServicesReachable}/{strip.ServicesTotal}", strip.ServicesReachable == strip.ServicesTotal ? null : "one unreachable"),
            new HomeCard("Next trigger", next.Length == 0 ? "—" : next[0].Id, next.Length == 0 ? null : next[0].Recurrence),
        };
        // Runs are sorted newest first by start time before taking six, so fewer runs just give a
        // shorter list.
        IReadOnlyList<RunSummary> recentRuns = [.. runs.OrderByDescending(r => r.Started).Take(6)];
        IReadOnlyList<TriggerSummary> upcomingTriggers = [.. next.Take(5)];
        return new HomeSnapshot(cards, recentRuns, upcomingTriggers, firing);
    }

    /// <summary>
    /// Shows at most one decimal and drops it when zero: 1,234,567 gives "1.2M", 2,000,000 gives
    /// "2M", 1,500 gives "1.5k" and 999 stays "999".
    /// </summary>
    private static string Compact(long n) => n switch
    {
        >= 1_000_000 => $"{n / 1e6:0.#}M",
        >= 1_000 => $"{n / 1e3:0.#}k",
        _ => n.ToString(),
    };
}
