using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>Runs the trigger scheduler on a fixed tick; hosts opt in via
/// TriggerSchedulerRegistration.AddDataFactoryScheduler.</summary>
public sealed class TriggerSchedulerService(
    TriggerScheduler scheduler,
    TriggerSchedulerOptions options,
    TimeProvider clock,
    ILogger<TriggerSchedulerService>? logger = null) : BackgroundService
{
    /// <summary>Ticks run so far.</summary>
    public int Ticks { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The injected clock paces the ticks too: the periodic timer takes it,
        // so a test's manual clock drives what fires rather than real time.
        using var timer = new PeriodicTimer(options.Interval, clock);
        // The loop ends quietly when stopping is requested; PeriodicTimer coalesces missed ticks
        // instead of bursting to catch up.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                // The scheduler catches per-trigger faults itself, so an exception here comes from
                // the trigger listing or from a cancellation during shutdown.
                foreach (TriggerFire fire in await scheduler.TickAsync(stoppingToken).ConfigureAwait(false))
                {
                    logger?.LogInformation(
                        "Trigger {Trigger} fired for {Slot}: {Started} started, {Refused} refused {Reasons}",
                        fire.TriggerId, fire.Slot, fire.Runs.Count, fire.Refused.Count, fire.Refused);
                }
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // A transient store/launcher failure is no reason to stop
                // ticking: the next tick tries again.
                logger?.LogError(exception, "Trigger scheduler tick failed; the next tick will try again");
            }

            // Failed ticks count too, so Ticks reflects timer ticks handled, not successful ones.
            Ticks++;
        }
    }
}
