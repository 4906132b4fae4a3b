using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrito.Application;

/// <summary>An in-flight gate: tracks tasks without awaiting them on a caller's thread.</summary>
/// <remarks>
/// <see cref="WhenIdleAsync"/> loops rather than answering once: a tracked task can itself track a
/// new one while it is being drained. <see cref="Faulted"/> / <see cref="LastFault"/> surface
/// fire-and-forget failures the caller must act on — and the same failure is <i>rethrown</i> by the
/// next <see cref="WhenIdleAsync"/>, so a caller already awaiting it sees it without subscribing
/// first.
/// </remarks>
public sealed class PendingWork
{
    private readonly object _gate = new();
    private readonly List<Task> _inFlight = new();
    private readonly List<Exception> _faults = new();
    private Action<Exception>? _onError;
    private Exception? _lastFault;

    /// <summary>Creates a gate; <paramref name="onError"/> is called once per failed tracked task.</summary>
    public PendingWork(Action<Exception>? onError = null)
        => _onError = onError;

    /// <summary>Raised once per failed tracked task, on the <i>thread that observed the failure</i>
    /// — never the tracking thread. The caller must marshal onto its own context; a consumer that
    /// drops this leaves the failure visible only through <see cref="LastFault"/>.</summary>
    public event Action<Exception>? Faulted;

    /// <summary>The most recent failure, or <c>null</c>. Only <see cref="ClearFault"/> resets
    /// it.</summary>
    public Exception? LastFault { get { lock (_gate) { return _lastFault; } } }

    /// <summary>Explicitly consumes the fault queue so the next failure is fresh news. Without
    /// this, <see cref="LastFault"/> keeps reporting an old failure.</summary>
    public void ClearFault()
    {
        lock (_gate)
        {
            _lastFault = null;
            _faults.Clear();
        }
    }

    /// <summary>True when no tracked task is still running. Races by design — a caller that needs
    /// certainty uses <see cref="WhenIdleAsync"/>, not a poll of this.</summary>
    public bool IsIdle { get { lock (_gate) { return _inFlight.Count == 0; } } }

    /// <summary>The number of tracked tasks not yet finished.</summary>
    public int PendingCount { get { lock (_gate) { return _inFlight.Count; } } }

    /// <summary>Registers a task the caller will not await. When it completes it is removed from
    /// the gate, and a failure is recorded and reported.</summary>
    public void Track(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);
        lock (_gate) _inFlight.Add(task);
        // The continuation runs on the thread pool, so the error callbacks fire off the tracking
        // thread.
        task.ContinueWith(context =>
        {
            Exception? fault = null;
            lock (_gate)
            {
                if (context.Exception is { } aggregate)
                {
                    // GetBaseException unwraps the aggregate, so callers see the task's own
                    // exception rather than the wrapper.
                    fault = aggregate.GetBaseException();
                    _faults.Add(fault);
                    _lastFault = fault;
                }
                // Removal happens inside the same lock as recording the fault, so a drain never
                // sees the task gone without its fault.
                _inFlight.Remove(context);
            }
            // Callbacks run outside the lock so a handler that calls back into the gate cannot
            // deadlock.
            if (fault is not null)
            {
                _onError?.Invoke(fault);
                Faulted?.Invoke(fault);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>Completes once no tracked task is running, including tasks tracked while
    /// waiting. Rethrows the faults recorded since the last drain.</summary>
    /// <remarks>
    /// LOOPS rather than answering once: a tracked task can itself <see cref="Track"/> a new one
    /// while it is being drained, and resolving on the first idle observation would leave that
    /// descendant unfinished.
    /// </remarks>
    public async Task WhenIdleAsync()
    {
        while (true)
        {
            Task[] progress;
            lock (_gate)
            {
                // Faulted tasks count as finished; their failures are rethrown here.
                if (_inFlight.Count == 0)
                {
                    // An empty gate with no faults completes immediately.
                    if (_faults.Count == 0) return;
                    var fault = _faults.Count == 1
                        ? _faults[0]
                        : new AggregateException(_faults);
                    // Faults are cleared before throwing so each one is rethrown by exactly one
                    // drain; LastFault still keeps the latest until ClearFault.
                    _faults.Clear();
                    throw fault;
                }
                progress = _inFlight.ToArray();
            }
            // Wait for the snapshot without observing its faults, then re-read: a task tracked
            // meanwhile is drained by the next pass.
            await Task.WhenAll(progress).ContinueWith(_ => { }, TaskScheduler.Default);
            // The yield gives the removal continuations a chance to run before the count is
            // re-read, so finished tasks are not awaited twice.
            await Task.Yield();
        }
    }
}
