/*
 * Mirrors each run callback onto the workflows page (canvas node state, run-pane trace events and
 * timestamped events-pane rows), then awaits the same callback on the optional inner sink.
 * StartAsync sets the start time that every events row measures its offset from, and EndAsync
 * records the outcome in Ended and stops streaming.
 */
namespace Ixrito.Chat.Composition;

using Ixrito.Workflows.Ui;

// One run drives the canvas run state, the run pane's trace and the events pane,
// then forwards to the inner sink so the existing logging/trace contract is unchanged.
internal sealed class WorkflowSurfaceSink(ChatWorkflowsPage page, IWorkflowRunSink? next = null) : IWorkflowRunSink
{
    /// <summary>
    /// Zero means StartAsync has not run yet, which Elapsed reports as 0 seconds.
    /// </summary>
    private long _startedTicks;
    /// <summary>
    /// Stays null until EndAsync runs, so a null value tells a caller the run never reported its
    /// end.
    /// </summary>
    public (bool ok, string? failingStep, string? outcome)? Ended { get; private set; }

    /// <summary>
    /// Converts ticks to seconds: a run started 15,000,000 ticks ago gives 1.5.
    /// </summary>
    double Elapsed => _startedTicks == 0 ? 0 : (DateTime.UtcNow.Ticks - _startedTicks) / (double)TimeSpan.TicksPerSecond;

    void Event(string text, WorkflowEventTone tone = WorkflowEventTone.Normal) =>
        page.EventsPane.Post(new WorkflowEventRow(Elapsed, text, tone));

    public async Task StartAsync(string workflowId, string? workflowName, CancellationToken ct)
    {
        // Stamped before any row is posted, so the "workflow started" row shows an offset near 0.
        _startedTicks = DateTime.UtcNow.Ticks;
        page.Canvas.PostRunReset();
        // Clearing here drops the previous run's rows before this run's first row is posted.
        page.EventsPane.Clear();
        page.EventsPane.Streaming = true;
        Event($"workflow started");
        if (next is not null) await next.StartAsync(workflowId, workflowName, ct).ConfigureAwait(false);
    }

    public async Task StartStepAsync(string nodeId, string title, CancellationToken ct)
    {
        page.Canvas.PostRunState(nodeId, WorkflowRunState.Running);
        page.RunPane.PostEvent(new WorkflowTraceEvent(WorkflowTraceKind.InvokeStart, title, ""));
        Event($"{title} invoked");
        if (next is not null) await next.StartStepAsync(nodeId, title, ct).ConfigureAwait(false);
    }

    public async Task CompleteStepAsync(string nodeId, string title, CancellationToken ct)
    {
        page.Canvas.PostRunState(nodeId, WorkflowRunState.Completed);
        page.RunPane.PostEvent(new WorkflowTraceEvent(WorkflowTraceKind.InvokeEnd, title, ""));
        Event($"{title} completed");
        if (next is not null) await next.CompleteStepAsync(nodeId, title, ct).ConfigureAwait(false);
    }

    public async Task FailStepAsync(string nodeId, string title, string message, CancellationToken ct)
    {
        page.Canvas.PostRunState(nodeId, WorkflowRunState.Failed);
        page.RunPane.PostEvent(new WorkflowTraceEvent(WorkflowTraceKind.Failed, title, message));
        Event($"{title} failed · {message}", WorkflowEventTone.Err);
        if (next is not null) await next.FailStepAsync(nodeId, title, message, ct).ConfigureAwait(false);
    }

    public async Task WaitingAsync(string nodeId, string title, CancellationToken ct)
    {
        page.Canvas.PostRunState(nodeId, WorkflowRunState.Waiting);
        page.RunPane.PostEvent(new WorkflowTraceEvent(WorkflowTraceKind.Waiting, title, $"waiting on you — {title}"));
        // Waiting for approval is shown with the error tone, the same tone a failed step gets.
        Event($"{title} · approval requested", WorkflowEventTone.Err);
        if (next is not null) await next.WaitingAsync(nodeId, title, ct).ConfigureAwait(false);
    }

    public async Task EndAsync(bool ok, string? failingStep, string? outcome, CancellationToken ct)
    {
        Ended = (ok, failingStep, outcome);
        page.EventsPane.Streaming = false;
        // On failure the row names failingStep, which prints as empty if it is null.
        Event(ok ? "workflow completed" : $"workflow failed at {failingStep}", ok ? WorkflowEventTone.Ok : WorkflowEventTone.Err);
        if (next is not null) await next.EndAsync(ok, failingStep, outcome, ct).ConfigureAwait(false);
    }
}
