namespace Ixrito.Communications.Application.Worker;

using System.Linq;

using Ixrito.Application;
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Messages;

/// <summary>
/// One pass of the worker: dispatch a batch of due messages, then import each reply.
/// </summary>
public sealed class WorkerPass(
    DispatchService dispatch,
    InboundService? inbound,
    IChannelStore channels,
    int batch,
    IWorkerFaultSink? faults = null)
{
    /// <summary>
    /// <paramref name="ct"/> cancels the pass already under way, not just the gap before it.
    /// </summary>
    /// <returns>
    /// What the pass did. Fails as a value (<see cref="Pass.Error"/>) rather than throwing, so the
    /// caller can report it and carry on. Cancellation is not a failure.
    /// </returns>
    public async Task<Pass> RunAsync(bool pollInbound, CancellationToken ct)
    {
        var delivered = 0;
        var touched = 0;
        var replies = 0;

        try
        {
            var sent = await dispatch.SendDueAsync(batch, ct).ConfigureAwait(false);

            // Touched counts every message the dispatch returned, delivered only those that
            // reached Delivered; the difference is the ones that failed or stayed pending.
            touched = sent.Count;
            delivered = sent.Count(m => m.State is MessageState.Delivered);

            Inbound? mailbox = null;
            IReadOnlyList<RoutingRule> routing = [];
            // Skipping the lookup when polling is off or no inbound service exists leaves mailbox
            // null, so no replies are imported.
            if (pollInbound && inbound is not null)
                (mailbox, routing) = await MailboxAsync(ct).ConfigureAwait(false);

            if (mailbox is not null)
            {
                // Mailbox is only non-null when the lookup ran, which required inbound to be
                // non-null.
                var imported = await inbound!.PollAsync(mailbox, routing, ct).ConfigureAwait(false);
                replies = imported.Count;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Counts gathered before cancellation are kept, so a pass stopped mid-way still
            // reports what it already sent.
            return new Pass(delivered, touched, replies, Error: null);
        }
        catch (Exception e)
        {
            // Reported before building the result; Report swallows sink failures, so this catch
            // never rethrows.
            Report(e);
            return new Pass(delivered, touched, replies, Error: $"{e.GetType().Name}: {e.Message}");
        }

        return new Pass(delivered, touched, replies, Error: null);
    }

    /// <summary>
    /// Hand a failure to the fault sink — and never let the sink's own failure become the loop's.
    /// </summary>
    /// <remarks>
    /// A sink that throws would otherwise turn a logged failure into a crash, and the new
    /// exception, arriving from inside the <c>catch</c>, would lose the original one besides.
    /// </remarks>
    private void Report(Exception e)
    {
        try
        {
            faults?.Report(e);
        }
        catch (Exception sink)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"communications worker: the fault sink failed: {sink.Message}");
        }
    }

    /// <summary>
    /// The one channel the worker polls, and its routing.
    /// </summary>
    /// <remarks>
    /// The first listed channel whose connection polls its mailbox (a positive poll interval;
    /// zero turns polling off). The choice is made here and not in
    /// <see cref="InboundService"/>, which polls whichever mailbox it is handed.
    /// </remarks>
    private async Task<(Inbound? Mailbox, IReadOnlyList<RoutingRule> Routing)> MailboxAsync(CancellationToken ct)
    {
        var all = await channels.ListAsync(ct).ConfigureAwait(false);

        foreach (var channel in all)
        {
            // Connections are fetched one by one in listed order and the loop stops at the first
            // hit, so later channels are never queried.
            var connection = await channels.ConnectionAsync(channel.Id, ct).ConfigureAwait(false);
            if (connection?.In is { Polls: true })
                return (connection.In, connection.Routing);
        }

        // No channel with a polled connection means no polling this pass, not an error.
        return (null, []);
    }
}
