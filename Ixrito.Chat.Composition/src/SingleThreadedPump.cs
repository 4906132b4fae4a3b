using System.Collections.Concurrent;

namespace Ixrito.Chat.Composition;

/// <summary>
/// Runs an async method on the calling thread only.
///
/// <c>Task.Wait</c> would park this thread on the task's completion event, so anything that
/// needs this thread between its awaits — a window still loading (<c>Chat.HasBeenFrame</c>),
/// a modal dialog pumping — would wait forever for a thread that is asleep. This instead
/// captures every continuation as it is posted and runs it here in order, and only returns
/// once the task has finished. One thread, never parked; see
/// <c>SingleThreadedPumpTests</c> for the failure this replaced.
///
/// Not in <c>Ixrito.Chat</c> through lack of a better seam, but because it has to be one
/// file shared by two dependency sets at once: the app links <c>Ixrito.Chat</c>, the
/// <c>Chat.Composition</c> test links the whole of <c>Ixrito</c>, and they must agree on
/// its semantics by construction rather than by keeping two copies in step. A link glob
/// cannot be that — within one build a later item replaces an earlier one of the same path.
/// </summary>
internal static class SingleThreadedPump
{
    /// <summary>
    /// Blocks only in the sense of draining the queue; continuations still run on this thread
    /// between awaits.
    /// </summary>
    public static T Run<T>(Func<Task<T>> function)
    {
        ArgumentNullException.ThrowIfNull(function);

        // The caller's context is captured so it can be put back, and so posts that arrive after
        // completion still have somewhere to go.
        var previous = SynchronizationContext.Current;
        var context = new PumpContext(previous);
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            // Called after the context is installed, so the function's first await already
            // captures the pump.
            var task = function();

            // No consumer of this continuation — it only closes the queue — so dispatch
            // deliberately falls back to the thread pool rather than back into this loop.
            task.ContinueWith(_ => context.Complete(), TaskScheduler.Default);

            // Returns only after the queue is marked complete, so every continuation posted before
            // that has already run here.
            context.Drain();

            // Yields the task's own result without routing its continuation back through
            // the context's task scheduler, which would post to this already-closed queue.
            return task.GetAwaiter().GetResult();
        }
        finally
        {
            // Restored on every path, including a throw from the function itself.
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>Queues continuations onto the calling thread instead of running them at once.</summary>
    private sealed class PumpContext : SynchronizationContext
    {
        private readonly SynchronizationContext? _previous;
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

        public PumpContext(SynchronizationContext? previous)
        {
            _previous = previous;
        }

        public override void Post(SendOrPostCallback d, object? state)
        {
            try
            {
                // Fails with InvalidOperationException once the queue is complete, which is when
                // the fallback below takes over.
                _queue.Add((d, state));
                return;
            }
            catch (InvalidOperationException)
            {
                // Irreducible, and on exactly one arm. The version of this race that was
                // merely invisible — a read before the window had been framed taking the
                // codec's 30-second wait in silence — was removed structurally: production
                // is run under a single thread (IxritoScene.ThreadRouted), so this path
                // only ever sees no context at all, where a thread pool completion cannot
                // be refused. What cannot be routed is a completion no part of Ixrito
                // owns: a DevTools debugger connection, its runtime's own thread.
            }

            // Mirrors the context we replaced.
            if (_previous is not null)
            {
                _previous.Post(d, state);
                return;
            }

            // With no earlier context, a late post runs on the thread pool instead of being lost.
            ThreadPool.QueueUserWorkItem(_ => d(state));
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            // Blocking here would park the only thread that could run it.
            throw new NotSupportedException("Send would block the only thread that could run it.");
        }

        /// <summary>
        /// Sets the end of the queue; after this, Drain finishes once the items already queued have
        /// run.
        /// </summary>
        public void Complete() => _queue.CompleteAdding();

        public void Drain()
        {
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                callback(state);
            }
        }
    }
}
