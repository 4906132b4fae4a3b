using System;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrito.Hosting;

/// <summary>
/// Registration for a scene's <see cref="FrameDispatcher"/>.
/// </summary>
public static class FrameDispatcherRegistration
{
    /// <summary>
    /// Registers a new <see cref="FrameDispatcher"/> in <paramref name="services"/> as a singleton, so scenes, the host, and the demos all
    /// resolve one dispatcher per process, and returns <b>that</b> dispatcher.
    /// </summary>
    /// <remarks>
    /// A second registration is refused: two instances means two queues, and a frame drains only one of them. Registering from a
    /// thread-pool thread is refused too, because the thread that registers the dispatcher owns it.
    /// </remarks>
    public static FrameDispatcher AddFrameDispatcher(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Refused on a repeat call or when any FrameDispatcher descriptor is already present, even
        // one added by other means.
        if (services.Any(d => d.ServiceType == typeof(FrameDispatcher)))
        {
            throw new InvalidOperationException(
                "A FrameDispatcher is already registered. A scene drains exactly one; register it once, in the host.");
        }
        // The registering thread becomes the owner, and a pool thread is not stable: later
        // continuations may run there.
        if (Thread.CurrentThread.IsThreadPoolThread)
        {
            throw new InvalidOperationException(
                "AddFrameDispatcher was called on a thread-pool thread. The thread that registers the scene's dispatcher owns it, and a pool " +
                "thread can be handed a later continuation that then writes the tree inline mid-frame. Register it on the thread that renders — " +
                "inside IxritoHost.Run(async () => …) — or, from a test, inside HostThread.RunOnDedicatedThread (AB#3246).");
        }
        var dispatcher = new FrameDispatcher();
        // The returned instance is the very singleton that the container resolves, so the caller
        // and scenes share one queue.
        services.AddSingleton(dispatcher);
        return dispatcher;
    }
}
