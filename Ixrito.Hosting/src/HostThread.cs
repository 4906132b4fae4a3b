using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Ixrito.Hosting;

/// <summary>
/// Runs a host's startup with an input-following dispatcher, like Swift's MainActor.
/// </summary>
/// <remarks>
/// <para>A host reads input on the thread that owns it. Continuations that the startup
/// posts to <see cref="SynchronizationContext.Post"/> while it runs are queued and run
/// on the calling thread in order, so the startup does not move to the thread pool.</para>
/// <para>The queue ends when startup completes, and the previous context is restored
/// with <see cref="SynchronizationContext.SetSynchronizationContext"/>. A later post
/// goes to that previous context, or to the thread pool when there was none.</para>
/// </remarks>
public static class HostThread
{
    /// <summary>
    /// Blocks the calling thread until startup completes, running its posted continuations here,
    /// and returns its result or rethrows its exception.
    /// </summary>
    public static T Run<T>(Func<Task<T>> startup)
    {
        ArgumentNullException.ThrowIfNull(startup);
        // A host reads input on the thread that owns it. Draining a startup that
        // runs on a pool thread instead parks a worker inside this method and runs
        // host work on pool threads.
        if (Thread.CurrentThread.IsThreadPoolThread)
        {
            throw new InvalidOperationException(
                "HostThread.Run was called on a thread-pool thread. The thread that " +
                "runs a host's startup owns its frame dispatcher, and a pool thread " +
                "can be handed a later continuation that then writes the tree inline. " +
                "Call it from Program.cs's main thread, or use HostThread.RunOnDedicatedThread " +
                "from a test (AB#3246).");
        }
        // The previous context is kept so posts arriving after completion, and the finally block,
        // can return to it.
        SynchronizationContext? previous = SynchronizationContext.Current;
        PumpContext context = new PumpContext(previous);
        SynchronizationContext.SetSynchronizationContext(context);

        try
        {
            Task<T> startupTask;
            try
            {
                startupTask = startup();
            }
            catch
            {
                // A body that throws synchronously never returns a task whose
                // continuation reaches Complete, so the drain below would block.
                context.Complete();
                throw;
            }
            // Completion is signalled from the pool, not through the pump, because the pump would
            // never run it once Drain blocks on an empty queue.
            startupTask.ContinueWith(_ => context.Complete(), TaskScheduler.Default);
            context.Drain();
            // GetResult rethrows the startup's original exception, not an AggregateException.
            return startupTask.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// Drain on a freshly created thread, and rethrow what that thread threw.
    /// </summary>
    /// <remarks>
    /// A host calls <see cref="Run{T}"/> from Program.cs's main thread. A test may run
    /// on a pool thread, so it uses this to park a dedicated thread, which is what Run
    /// requires, and gets the body's result or exception back on the calling thread.
    /// </remarks>
    public static T RunOnDedicatedThread<T>(Func<Task<T>> startup)
    {
        ArgumentNullException.ThrowIfNull(startup);
        // Written by the worker thread and read only after Join, which orders the accesses.
        T result = default!;
        ExceptionDispatchInfo? failure = null;
        Thread thread = new Thread(() =>
        {
            try
            {
                result = Run(startup);
            }
            catch (Exception thrown)
            {
                failure = ExceptionDispatchInfo.Capture(thrown);
            }
        })
        {
            // A background thread does not keep the process alive if the join is abandoned.
            IsBackground = true,
            Name = "Ixrito host startup",
        };
        thread.Start();
        thread.Join();
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        failure?.Throw();
        return result;
    }

    /// <summary>Convenience for a startup that does not return a value.</summary>
    public static void Run(Func<Task> startup)
    {
        ArgumentNullException.ThrowIfNull(startup);
        _ = Run<bool>(async () =>
        {
            // ConfigureAwait(true) resumes on the pump context, so the body's tail also runs on
            // this thread.
            await startup().ConfigureAwait(true);
            return true;
        });
    }

    private sealed class PumpContext : SynchronizationContext
    {
        private readonly SynchronizationContext? _previous;
        private readonly BlockingCollection<(SendOrPostCallback D, object? State)> _queue = new();

        public PumpContext(SynchronizationContext? previous)
        {
            _previous = previous;
        }

        public override void Post(SendOrPostCallback d, object? state)
        {
            // Once startup has completed the queue no longer accepts work, so the
            // callback goes to the previous context, or to the pool when there is none.
            try
            {
                // Add throws InvalidOperationException once CompleteAdding has run, which the
                // catch below uses as the signal that startup has ended.
                _queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
                if (_previous != null)
                {
                    _previous.Post(d, state);
                }
                else
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => d(state));
                }
                return;
            }
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            // Drain is the only consumer and runs on the owning thread, so waiting on it could
            // deadlock.
            throw new NotSupportedException("Send would block the only thread that could run it.");
        }

        public void Complete()
        {
            _queue.CompleteAdding();
        }

        public void Drain()
        {
            // Blocks until an item arrives and ends only after CompleteAdding and an empty queue,
            // so work posted before completion still runs.
            foreach ((SendOrPostCallback d, object? state) in _queue.GetConsumingEnumerable())
            {
                d(state);
            }
        }
    }
}
