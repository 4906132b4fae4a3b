using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// <c>WorkflowRunRecorder</c> — records a workflow run as a Run (§15): same provenance as
/// agent runs, always labelled <i>Workflow</i> per the naming law (§12), with one Task per
/// executed step. Reuses <see cref="AgentRunRecorder"/> rather than duplicating its
/// task persistence.
/// </summary>
public sealed class WorkflowRunRecorder : IWorkflowRunSink
{
    /// <summary>
    /// All run and task persistence goes through this recorder; this class only maps workflow
    /// events onto it.
    /// </summary>
    private readonly AgentRunRecorder _runs;

    /// <param name="clock">TEST SEAM — see <see cref="AgentRunRecorder"/>.</param>
    public WorkflowRunRecorder(IChatStore store, TimeProvider? clock = null) => _runs = new(store, clock);

    /// <summary>Null for a tool run at the Launcher — a complete Run, never an empty placeholder.</summary>
    public string? SessionId { get => _runs.SessionId; set => _runs.SessionId = value; }
    public string? ProjectId { get => _runs.ProjectId; set => _runs.ProjectId = value; }
    public AgentRunData? Current => _runs.Current;

    public Task StartAsync(string workflowId, string workflowName, CancellationToken ct)
    {
        // An empty workflow id is stored as null rather than as an empty string.
        _runs.WorkflowId = string.IsNullOrEmpty(workflowId) ? null : workflowId;
        // Each run gets a fresh id in "n" format (32 hex digits, no dashes).
        return _runs.StartAsync(Guid.NewGuid().ToString("n"), "",
            string.IsNullOrWhiteSpace(workflowName) ? "Running a workflow" : "Running " + workflowName, // naming law: verb + object
            AgentRunTrigger.Manual, ct);
    }

    public Task StartStepAsync(string nodeId, string title, CancellationToken ct) => _runs.StartTaskAsync(title, ct);
    public Task CompleteStepAsync(string nodeId, string title, CancellationToken ct) => _runs.CompleteTaskAsync(title, 0, 0, ct);
    /// <summary>
    /// A failed step is closed the same way as a completed one; the message is not passed on, and
    /// the failure shows only in EndAsync's status and failing step.
    /// </summary>
    public Task FailStepAsync(string nodeId, string title, string message, CancellationToken ct) => _runs.CompleteTaskAsync(title, 0, 0, ct);
    public Task WaitingAsync(string nodeId, string title, CancellationToken ct) => Task.CompletedTask; // a Run is finished or not started; awaiting a Person has no RunTask home yet

    /// <summary>
    /// A failed run always reads "Workflow failed" whatever the outcome; a successful one reads
    /// "Ran · {outcome}", or "Ran a workflow" when there is no outcome.
    /// </summary>
    public Task EndAsync(bool ok, string? failingStep, string? outcome, CancellationToken ct) => _runs.EndAsync(
        ok ? AgentRunStatus.Completed : AgentRunStatus.Failed,
        ok ? (outcome is null ? "Ran a workflow" : "Ran · " + outcome) : "Workflow failed",
        ct, failingStep);
}
