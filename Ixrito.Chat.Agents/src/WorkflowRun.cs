using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Ixrito.Workflows;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;

namespace Ixrito.Chat.Agents;

/// <summary>
/// One run of a workflow document, as the rest of the host sees it: a message goes in, and
/// rows and text come out.
/// </summary>
public sealed class WorkflowRun {
  private readonly WorkflowBuildContext _context;
  private readonly IWorkflowRunSink? _sink;
  private readonly WorkflowRegistry? _registry;

  public WorkflowRun(WorkflowDocument document, WorkflowBuildContext context, IWorkflowRunSink? sink = null,
      WorkflowRegistry? registry = null) {
    Document = document;
    _context = context;
    _sink = sink;
    _registry = registry;
  }

  public WorkflowDocument Document { get; }

  /// <summary>The id the run is recorded under. Empty for a saved workflow, which has none.</summary>
  public string WorkflowId { get; init; } = "";

  /// <summary>How the mode toolbar had the chat set when this was started.</summary>
  public ChatInteractionMode Mode { get; init; }

  /// <summary>
  /// How many supersteps one run is allowed before it is cancelled. A step that routes back
  /// to itself with no condition that can fire otherwise runs until somebody stops writing.
  /// </summary>
  public int MaxSupersteps { get; init; } = 200;

  /// <summary>The values the placeholders fill in from — the host's <c>$ARGUMENTS</c> and skill variables.</summary>
  public IReadOnlyDictionary<string, string> Inputs { get; init; } = new Dictionary<string, string>();

  /// <summary>
  /// Why a plan cannot run this, or <c>null</c> if it can. Plan mode answers "no" to every
  /// write and every approval, which is right for a model that has been asked for a plan and
  /// wrong for a workflow that is going to do work — so a plan that reaches an approval node
  /// is refused rather than walked through on its deny branch without asking.
  /// </summary>
  public static string? PlanRefusal(WorkflowDocument document, ChatInteractionMode mode) {
    var asks = mode == ChatInteractionMode.Plan && document.Nodes.Any(n => n.Kind == "approval");
    return asks
        ? "This workflow asks for approval, and plan mode answers no to everything — so it would take "
          + "every deny branch without asking you. Switch to manual or auto mode (Shift+Tab) and run it again."
        : null;
  }

  public async IAsyncEnumerable<ChatDelta> StreamAsync(ChatRequest request,
      [EnumeratorCancellation] CancellationToken ct) {
    var events = Channel.CreateUnbounded<ChatDelta>();
    // Rows and text are handed on as each node produces them — including the ones the
    // sub-workflows of a map and the branches of a fork produce, which the host holds
    // for a downstream model but which should still be on screen (see BuildContext.Narrate).
    var context = _context with { Narrate = delta => events.Writer.WriteAsync(delta, ct) };
    Microsoft.Agents.AI.Workflows.Workflow? workflow = null;
    // A plan this cannot run is answered as an assistant message, and it is ours — the host
    // never asked a model. `stop` keeps it out of the history the next request is sent with.
    var refusal = PlanRefusal(Document, Mode) ?? CapabilityRefusal(Document);
    if (refusal != null) {
      yield return new ChatDelta(refusal, "stop", null, null);
      yield break;
    }
    try {
      workflow = WorkflowInterpreter.Build(Document, context, _registry);
    } catch (WorkflowBuildException ex) {
      refusal = ex.Message;
    }
    // Build returning null without throwing is caught here too, with the generic text.
    if (refusal != null || workflow == null) {
      yield return new ChatDelta(refusal ?? "This workflow cannot run.", "stop", null, null);
      yield break;
    }

    var input = new WorkflowMessage(LastUserText(request)) { Vars = Inputs };
    // The workflow runs on its own task and writes into the channel while this method yields from
    // it; awaiting it here instead would leave an unbounded channel filling with nothing reading
    // it.
    var drive = Task.Run(() => DrainAsync(workflow, input, events.Writer, ct), ct);

    // The channel only ends when DrainAsync calls TryComplete, so this loop runs until the drive
    // task has written its last row; awaiting the drive afterwards only surfaces its exceptions.
    await foreach (var delta in events.Reader.ReadAllAsync(ct).ConfigureAwait(false)) yield return delta;
    await drive.ConfigureAwait(false);
    // The closing stop is sent only after every row and text has gone out, so the host never ends
    // the message before the last step shows.
    yield return new ChatDelta(null, "stop", null, null);
  }

  /// <summary>
  /// What this build cannot run, in words the user can act on — or <c>null</c> if it can.
  /// </summary>
  public static string? CapabilityRefusal(WorkflowDocument document) {
    var sub = document.Nodes.FirstOrDefault(n => n.Kind == "subWorkflow");
    return sub == null
        ? null
        : $"'{sub.Title ?? sub.Id}' runs another workflow as a step, which this build cannot do yet. Remove that step to run the rest, or run the other workflow on its own.";
  }

  /// <summary>Drives the workflow and signals the channel when the last event has been written.</summary>
  private async Task DrainAsync(Microsoft.Agents.AI.Workflows.Workflow workflow, WorkflowMessage input,
      ChannelWriter<ChatDelta> writer, CancellationToken ct) {
    // How many more start and finish events of an executor are passed over rather than shown
    // as rows. A run and the finish that ends it both produce one.
    var echo = new Dictionary<string, int>(StringComparer.Ordinal);
    var supersteps = 0;
    var capped = false;
    // The step whose approval was denied, if one was.
    string? deniedAt = null;
    // The last step that reached the output node.
    string? reachedOutput = null;
    string? failing = null;

    // Returns true and spends one count while the executor still has echoes left; an id never
    // asked about, or one already at zero, is shown as a row.
    bool IsEcho(string executorId) {
      if (!echo.TryGetValue(executorId, out var n) || n <= 0) return false;
      echo[executorId] = n - 1;
      return true;
    }

    try {
      if (_sink != null) await _sink.StartAsync(WorkflowId, Document.Name, ct).ConfigureAwait(false);
      var run = await InProcessExecution.Lockstep.RunStreamingAsync(workflow, input, cancellationToken: ct)
          .ConfigureAwait(false);
      await foreach (var evt in run.WatchStreamAsync(ct).ConfigureAwait(false)) {
        switch (evt) {
          // The Step pattern comes first, so an executor that is not one of ours neither shows a
          // row nor spends an echo count.
          case ExecutorInvokedEvent invoked when Step(invoked.ExecutorId) is (var startedId, var started) && !IsEcho(invoked.ExecutorId):
            await writer.WriteAsync(Row(started, "", ChatToolPhase.Started), ct).ConfigureAwait(false);
            if (_sink != null) await _sink.StartStepAsync(startedId, started, ct).ConfigureAwait(false);
            break;
          case ExecutorCompletedEvent done when Step(done.ExecutorId) is (var doneId, var finished) && !IsEcho(done.ExecutorId):
            await writer.WriteAsync(Row(finished, "", ChatToolPhase.Done), ct).ConfigureAwait(false);
            if (Document.Node(doneId)?.Kind == "output") reachedOutput = finished;
            if (_sink != null) await _sink.CompleteStepAsync(doneId, finished, ct).ConfigureAwait(false);
            break;
          case ExecutorFailedEvent failed:
            // An executor that maps to no step still gets a failed row, named by its raw id.
            var (failedId, failedTitle) = Step(failed.ExecutorId) ?? (failed.ExecutorId, failed.ExecutorId);
            failing = failedTitle;
            // the message alone, not the exception's type name that ToString() adds
            var why = failed.Data?.Message ?? "failed";
            await writer.WriteAsync(Row(failedTitle, why, ChatToolPhase.Failed), ct).ConfigureAwait(false);
            if (_sink != null) await _sink.FailStepAsync(failedId, failedTitle, why, ct).ConfigureAwait(false);
            break;
          case RequestInfoEvent asked:
            // The round trip through the request port starts and finishes an executor of its own;
            // neither is shown as a row.
            echo[asked.Request.PortInfo.PortId] = 2;
            var (denied, by) = await AnswerAsync(run, asked, writer, ct).ConfigureAwait(false);
            if (denied) deniedAt = by;
            break;
          case WorkflowOutputEvent output:
            await writer.WriteAsync(new ChatDelta(TextOf(output), null, null, null), ct).ConfigureAwait(false);
            break;
          // The count only rises on completed supersteps, so with the default of 200 the run is
          // cancelled as the 200th finishes; a MaxSupersteps of zero or less stops it after the
          // first.
          case SuperStepCompletedEvent when ++supersteps >= MaxSupersteps:
            failing = $"stopped after {MaxSupersteps} steps";
            await writer.WriteAsync(new ChatDelta(
                $"This workflow was still going after {MaxSupersteps} steps, so it was " +
                "stopped. A step that routes back to an earlier one needs a condition that " +
                "eventually sends the message out.", null, null, null), ct).ConfigureAwait(false);
            await run.CancelRunAsync().ConfigureAwait(false);
            capped = true;
            break;
        }
        // Breaking out here keeps events after the cancel from becoming rows under a run already
        // reported as stopped.
        if (capped) break;
      }
      if (_sink != null) {
        // A denial takes the place of the output step as the outcome, and any failure clears the
        // outcome altogether.
        var outcome = deniedAt != null ? "denied at " + deniedAt : reachedOutput;
        await _sink.EndAsync(failing == null, failing, failing == null ? outcome : null, ct)
            .ConfigureAwait(false);
      }
    } catch (OperationCanceledException) {
      // A cancelled run is still recorded as ended, with a token of its own because ct is already
      // cancelled and would throw again before the record is written.
      if (_sink != null) await _sink.EndAsync(false, failing, null, CancellationToken.None).ConfigureAwait(false);
    } catch (Exception ex) {
      // These writes take CancellationToken.None for the same reason, so the error still reaches
      // the chat once ct has fired.
      await writer.WriteAsync(Row(failing ?? Document.Name, ex.Message, ChatToolPhase.Failed), CancellationToken.None)
          .ConfigureAwait(false);
      await writer.WriteAsync(new ChatDelta("The workflow stopped: " + ex.Message, null, null, null),
          CancellationToken.None).ConfigureAwait(false);
      if (_sink != null) await _sink.EndAsync(false, failing, null, CancellationToken.None).ConfigureAwait(false);
    } finally {
      // TryComplete rather than Complete, so that a writer already finished is not completed a
      // second time and the reader always gets its end.
      writer.TryComplete();
    }
  }

  /// <summary>
  /// Writes the approval question where approvals already live, waits for somebody to answer it, and
  /// sends the answer back.
  /// </summary>
  private async Task<(bool Denied, string? By)> AnswerAsync(StreamingRun run, RequestInfoEvent asked,
      ChannelWriter<ChatDelta> writer, CancellationToken ct) {
    var request = asked.Request;
    // A request whose data is not a WorkflowApprovalRequest still gets asked, with the generic
    // question, and its denial is put down to "the approval".
    var question = request.TryGetDataAs<WorkflowApprovalRequest>(out var payload) && payload != null
        ? Question(payload) : "Approve this step?";

    // a step held for a person is a step waiting, and the map item or branch that owns one shows
    // just that, on the row it is already on
    if (_sink != null && payload != null && Step(payload.NodeId) is (var nodeId, var title))
      await _sink.WaitingAsync(nodeId, title, ct).ConfigureAwait(false);
    var approval = new ChatApproval(question);
    await writer.WriteAsync(new ChatDelta(null, null, null, approval), ct).ConfigureAwait(false);
    // WaitAsync lets a cancelled run stop waiting for an answer nobody is going to give.
    var approved = await approval.Decision.WaitAsync(ct).ConfigureAwait(false);
    await run.SendResponseAsync(request.CreateResponse(new WorkflowApprovalResponse(approved))).ConfigureAwait(false);
    // Denied is the inverse of approved, so a run reports its denial by step title, or by "the
    // approval" when the step is not found.
    return (!approved, payload != null && Step(payload.NodeId) is (_, var by) ? by : "the approval");
  }

  /// <summary>The question as it is shown, named for the step that asked it — several steps can be waiting.</summary>
  private string Question(WorkflowApprovalRequest payload) {
    // An empty title counts as none, so the node id is shown in its place.
    var name = Document.Node(payload.NodeId)?.Title is { Length: > 0 } title ? title : payload.NodeId;
    return $"{name}: {payload.Question}";
  }

  /// <summary>
  /// The step a row stands for, found from the executor that ran it (<c>WorkflowExecutorIds</c>).
  /// <c>null</c> for an id that is not one of ours.
  /// </summary>
  private (string NodeId, string Title)? Step(string executorId) {
    var id = WorkflowExecutorIds.NodeOf(executorId, Document);
    return id == null ? null : (id, Document.Node(id)?.Title is { Length: > 0 } title ? title : id);
  }

  private static ChatDelta Row(string name, string detail, ChatToolPhase phase) =>
      new(null, null, new ChatToolEvent(name, detail, phase), null);

  private static string TextOf(WorkflowOutputEvent output) =>
      output.Is<WorkflowMessage>(out var message) ? message.Text! : output.Data?.ToString() ?? "";

  private static string LastUserText(ChatRequest request) =>
      request.Messages.LastOrDefault(m => m.Role == ChatRole.User)?.Text ?? "";

}
