using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrito.Hosting;

/// <summary>
/// Awaiting work that finishes on the scene's <see cref="FrameDispatcher"/>: its completion is posted there, and only a drain of the
/// dispatcher runs posted work.
/// <para>
/// Every dispatcher overload runs on the thread that owns the dispatcher — the frame thread for a host, the thread that built the scene
/// for a test.
/// </para>
/// </summary>
public static class FrameDrain
{
    /// <summary>How long a wait may drain before it is timed out.</summary>
    public static TimeSpan DefaultTimeout { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Completes when <paramref name="work"/> does, <b>draining</b> the dispatcher's posted continuations while it waits.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Between drains the wait sits on <c>work</c> itself in one-millisecond slices, or yields through the caller's synchronization
    /// context, which must resume on the same thread.
    /// </para>
    /// <para>
    /// Once <paramref name="work"/> has settled, whether it completed or faulted, it is awaited, so a fault is rethrown.
    /// </para>
    /// <para>
    /// Past <paramref name="timeout"/> (by default <see cref="DefaultTimeout"/>) it throws a <see cref="TimeoutException"/> and nothing about
    /// <paramref name="work"/> changes: the posted continuation is still queued and runs on the <i>next</i> drain.
    /// </para>
    /// </remarks>
    public static async Task DrainUntilAsync(this FrameDispatcher dispatcher, Task work,
        TimeSpan? timeout = null, Action<Exception>? onError = null)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(work);
        // Both checks are required. The owner check alone would pass on a pool thread that happens
        // to own the dispatcher.
        if (Thread.CurrentThread.IsThreadPoolThread || !dispatcher.OnOwnerThread)
        {
            throw new InvalidOperationException(
                "FrameDrain.DrainUntilAsync must be called on the thread that owns the dispatcher, and that thread must not be a thread-pool thread: every pass drains on the " +
                "calling thread, and draining anywhere else writes the tree off the frame thread. Compose and drain inside " +
                "HostThread.RunOnDedicatedThread (AB#3304).");
        }
        var budget = timeout ?? DefaultTimeout;
        // Recorded so that a resume after a yield can be checked against the starting thread.
        var owner = Environment.CurrentManagedThreadId;
        var clock = Stopwatch.StartNew();
        while (!work.IsCompleted)
        {
            // Posted work is not a frame: step whatever is waiting, then wait for the work to settle.
            dispatcher.Drain(onError);
            if (work.IsCompleted)
            {
                break;
            }
            // The budget is checked only between drains, so one long drain can overrun it.
            if (clock.Elapsed > budget)
            {
                throw Timeout(budget);
            }
            // With a synchronization context other than the dispatcher, yield through it; it must resume on the thread that owns the
            // dispatcher. Absent one, the wait blocks on the work outright.
            var context = SynchronizationContext.Current;
            // When the current context is the dispatcher itself, awaiting would post the resume to
            // the queue this loop has to drain. The blocking wait is used instead.
            if (context is not null && !ReferenceEquals(context, dispatcher))
            {
                await Task.Delay(1);
                if (Environment.CurrentManagedThreadId != owner)
                {
                    // A context that resumes elsewhere walks the drain off the thread that owns the dispatcher.
                    throw new InvalidOperationException(
                        $"FrameDrain.DrainUntilAsync yielded through {context.GetType().Name} and resumed on another thread. It drains only on the thread that owns the " +
                        "dispatcher, so the caller's synchronization context must resume on that thread, as HostThread's does (AB#3304).");
                }
            }
            else
            {
                ((IAsyncResult)work).AsyncWaitHandle.WaitOne(1);
            }
        }
        // Awaiting the settled task rethrows its fault or cancellation rather than returning
        // quietly.
        await work;
    }

    /// <summary>The value form: drains, then returns what the awaited work produced.</summary>
    public static async Task<T> DrainUntilAsync<T>(this FrameDispatcher dispatcher, Task<T> work,
        TimeSpan? timeout = null, Action<Exception>? onError = null)
    {
        await dispatcher.DrainUntilAsync((Task)work, timeout, onError);
        // The task is already complete here, so this only unwraps the result or rethrows.
        return await work;
    }

    /// <summary>The provider form: drains the registered <see cref="FrameDispatcher"/>, or, when none is registered, simply awaits the
    /// work within the timeout.</summary>
    public static async Task DrainUntilAsync(this IServiceProvider services, Task work,
        TimeSpan? timeout = null, Action<Exception>? onError = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(work);
        if (services.GetService<FrameDispatcher>() is { } dispatcher)
        {
            await dispatcher.DrainUntilAsync(work, timeout, onError);
            return;
        }
        // A server, or a host that composes off the scene: there is no frame to drain, so awaiting is the whole of it — never a spin, and
        // a timeout is about this wait rather than about a frame that was never coming.
        var budget = timeout ?? DefaultTimeout;
        try
        {
            await work.WaitAsync(budget);
        }
        catch (TimeoutException) when (!work.IsCompleted)
        {
            throw new TimeoutException(
                $"The work did not complete within {budget}. No FrameDispatcher is registered, so nothing was posted to a " +
                "frame and the work is simply awaited: what it waits on is outside FrameDrain (AB#3304).");
        }
    }

    /// <summary>The provider form of the value wait.</summary>
    public static async Task<T> DrainUntilAsync<T>(this IServiceProvider services, Task<T> work,
        TimeSpan? timeout = null, Action<Exception>? onError = null)
    {
        await services.DrainUntilAsync((Task)work, timeout, onError);
        return await work;
    }

    private static TimeoutException Timeout(TimeSpan budget) => new(
        $"The work did not complete within {budget}. Its continuation is posted to the scene's FrameDispatcher, " +
        "and only a drain runs it: a window's render loop drains every frame, and a test drives it with FrameDrain.DrainUntilAsync on " +
        "the thread that owns the dispatcher (AB#3283).");
}
