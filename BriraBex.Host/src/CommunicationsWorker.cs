using Ixrito.Communications.Application.Worker;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriraBex;

/// <summary>
/// The host's loop around Communications' <see cref="WorkerPass"/>: a pass every
/// <see cref="CommunicationsWorkerOptions.SendEvery"/>, reading the mailbox on the passes
/// <see cref="CommunicationsWorkerOptions.PollEvery"/> apart, until the host stops.
/// </summary>
public sealed class CommunicationsWorker(WorkerPass pass, CommunicationsWorkerOptions options,
    TimeProvider? clock = null, ILogger<CommunicationsWorker>? logger = null) : BackgroundService
{
    /// <summary>The shortest wait between passes, so a send interval of zero cannot spin.</summary>
    public static readonly TimeSpan Shortest = TimeSpan.FromSeconds(1);

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>The last pass's outcome; null before the first.</summary>
    public Pass? Last { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var nextPoll = _clock.GetUtcNow();
        while (!stoppingToken.IsCancellationRequested)
        {
            var now = _clock.GetUtcNow();
            var poll = options.PollsInbound && now >= nextPoll;
            if (poll) nextPoll = now + options.PollEvery;
            // A pass fails as a value, never by throwing, so the loop carries on after a bad one.
            var result = await pass.RunAsync(poll, stoppingToken).ConfigureAwait(false);
            Last = result;
            if (result.Failed)
                logger?.LogWarning("Communications: a worker pass failed: {Error}", result.Error);
            else if (result.WorthReporting)
                logger?.LogInformation("Communications: {Delivered} delivered, {Refused} not, {Replies} replies read",
                    result.Delivered, result.Refused, result.Replies);
            try
            {
                await Task.Delay(options.SendEvery > Shortest ? options.SendEvery : Shortest, _clock, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
