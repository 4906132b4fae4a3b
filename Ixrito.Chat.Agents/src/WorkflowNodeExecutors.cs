using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Workflows;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;

namespace Ixrito.Chat.Agents;

// ---------------------------------------------------------------------------
// Executors
// ---------------------------------------------------------------------------

/// <summary>
/// The shared shape of a step: a message in, a message out.
/// </summary>
internal abstract class WorkflowNodeExecutor : Executor<WorkflowMessage, WorkflowMessage>
{
    protected WorkflowNodeExecutor(string id) : base(id) { }
}

/// <summary>
/// Runs one agent on the message, with the step's prompt in front of it, and answers with
/// everything the agent said.
/// </summary>
internal sealed class AgentNodeExecutor : WorkflowNodeExecutor
{
    private readonly string _agentId;
    private readonly string? _prompt;
    private readonly WorkflowBuildContext _context;

    public AgentNodeExecutor(
        string id, string agentId, string? prompt, WorkflowBuildContext context) : base(id)
    {
        _agentId = agentId;
        _prompt = prompt;
        _context = context;
    }

    public override async ValueTask<WorkflowMessage> HandleAsync(
        WorkflowMessage message, IWorkflowContext workflowContext,
        CancellationToken cancellationToken = default)
    {
        // The agent is created afresh on every message this step handles; nothing is cached
        // between runs.
        var agent = await _context.Agents.CreateAsync(_agentId, cancellationToken).ConfigureAwait(false);
        // A blank prompt sends the incoming text alone; otherwise the prompt comes first,
        // separated by a blank line.
        var text = string.IsNullOrWhiteSpace(_prompt) ? message.Text : _prompt + "\n\n" + message.Text;
        var request = new ChatRequest(_context.Model, [new ChatMessage(ChatRole.User, text, null)]);

        var reply = new StringBuilder();
        await foreach (var delta in agent(request, cancellationToken).ConfigureAwait(false))
        {
            if (!string.IsNullOrEmpty(delta.TextDelta))
                reply.Append(delta.TextDelta);

            // Tool calls and approvals inside the step are narrated; the text is the step's answer.
            if (_context.Narrate is not null && (delta.Tool is not null || delta.Approval is not null))
                await _context.Narrate(delta).ConfigureAwait(false);
        }

        // Only text deltas make up the answer, so an agent that only called tools answers with an
        // empty string.
        return message with { Text = reply.ToString(), FromNodeId = this.Id };
    }
}

internal sealed class ToolNodeExecutor : WorkflowNodeExecutor
{
    private readonly string _toolName;
    private readonly string? _input;
    private readonly WorkflowBuildContext _context;

    public ToolNodeExecutor(
        string id, string toolName, string? input, WorkflowBuildContext context) : base(id)
    {
        _toolName = toolName;
        _input = input;
        _context = context;
    }

    public override async ValueTask<WorkflowMessage> HandleAsync(
        WorkflowMessage message, IWorkflowContext workflowContext,
        CancellationToken cancellationToken = default)
    {
        // The tool is looked up on each message by exact, case-sensitive name.
        var tool = _context.Tools.FirstOrDefault(t => t.Name == _toolName)
            ?? throw new WorkflowBuildException(
                $"internal: step '{this.Id}' names the tool '{_toolName}', which was not mounted. " +
                "The validator should have refused this document before the build.");

        // A blank configured input falls back to the incoming message text; a configured input
        // replaces it entirely.
        var question = string.IsNullOrWhiteSpace(_input) ? message.Text : _input!;

        if (_context.Narrate is not null)
            await _context.Narrate(new ChatDelta(null, null,
                new ChatToolEvent(tool.Name, question, ChatToolPhase.Started, null), null)).ConfigureAwait(false);

        // An AIFunction receives the question under the single argument "input"; otherwise the raw
        // delegate is invoked, and a tool with neither yields an empty reply.
        var result = tool.Function is not null
            ? await tool.Function.InvokeAsync(new AIFunctionArguments { ["input"] = question }, cancellationToken)
                .ConfigureAwait(false)
            : tool.Implementation?.DynamicInvoke(Arguments(tool.Implementation, question));
        var reply = result?.ToString() ?? "";

        if (_context.Narrate is not null)
            await _context.Narrate(new ChatDelta(null, null,
                new ChatToolEvent(tool.Name, reply, ChatToolPhase.Completed, null), null)).ConfigureAwait(false);

        return message with { Text = reply, FromNodeId = this.Id };
    }

    /// <summary>
    /// Only a first parameter of type string receives the question; every other parameter gets its
    /// declared default, or null when it has none.
    /// </summary>
    private static object?[] Arguments(System.Delegate implementation, string question)
    {
        var parameters = implementation.Method.GetParameters();
        var arguments = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
            arguments[i] = i == 0 && parameters[i].ParameterType == typeof(string)
                ? question
                : parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
        return arguments;
    }
}

/// <summary>
/// Stores a value under a variable name for the rest of the run — later steps read it, and
/// merges carry it.
/// </summary>
internal sealed class SetVariableExecutor : WorkflowNodeExecutor
{
    /// <summary>The one state scope this node kind writes under.</summary>
    public const string Scope = "vars";

    private readonly string _name;
    private readonly string? _value;

    public SetVariableExecutor(
        string id, string name, string? value) : base(id)
    {
        _name = name;
        _value = value;
    }

    public override async ValueTask<WorkflowMessage> HandleAsync(
        WorkflowMessage message, IWorkflowContext workflowContext,
        CancellationToken cancellationToken = default)
    {
        // A null value stores the incoming text; an empty-string value is kept as given.
        var resolved = _value ?? message.Text;

        // The state update is queued, so it is applied by the engine after this step, while the
        // returned message carries the value onward at once.
        await workflowContext.QueueStateUpdateAsync(_name, resolved, Scope, cancellationToken)
            .ConfigureAwait(false);

        // The variable rides on the message as well, which is how a fan-in merge sees it.
        return message.With(_name, resolved) with { FromNodeId = this.Id };
    }
}

/// <summary>Carries a document's answer out, marked as coming from this step.</summary>
internal sealed class OutputExecutor : WorkflowNodeExecutor
{
    public OutputExecutor(string id) : base(id) { }

    public override ValueTask<WorkflowMessage> HandleAsync(
        WorkflowMessage message, IWorkflowContext workflowContext,
        CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(message with { FromNodeId = this.Id });
}

/// <summary>
/// Waits for every branch that splits before it, then sends one message on — carrying every
/// branch rather than whichever finished first.
/// </summary>
[SendsMessage(typeof(WorkflowMessage))]
internal sealed class FanInExecutor : Executor<WorkflowMessage>
{
    public const string Scope = "merges";

    private readonly int _expected;

    public FanInExecutor(
        string id, int expected) : base(id)
    {
        _expected = expected;
    }

    public override async ValueTask HandleAsync(
        WorkflowMessage message, IWorkflowContext workflowContext,
        CancellationToken cancellationToken = default)
    {
        // State is keyed by this executor's id, so each merge point keeps its own list of
        // arrivals.
        var key = "merge." + this.Id;
        var seen = await workflowContext.ReadStateAsync<List<WorkflowMessage>>(key, Scope, cancellationToken)
            .ConfigureAwait(false) ?? [];
        // A new list is built rather than adding to the one read, so the stored value is replaced
        // rather than changed in place.
        seen = [.. seen, message];

        await workflowContext.QueueStateUpdateAsync(key, seen, Scope, cancellationToken).ConfigureAwait(false);

        // Until every incoming edge has delivered, nothing is sent. For example, with three edges
        // in, the first two arrivals only store and the third sends.
        if (seen.Count < _expected)
            return;

        // Fold the branches into one message; where two set the same variable, the later arrival wins.
        var vars = new Dictionary<string, string>(StringComparer.Ordinal);

        // Arrival order decides the winner when two branches set the same variable.
        foreach (var branch in seen)
            foreach (var pair in branch.Vars)
                vars[pair.Key] = pair.Value;

        // The merged message takes its text and other fields from the last arrival.
        var merged = seen[^1] with { Vars = vars, FromNodeId = this.Id, Branches = seen };

        await workflowContext.SendMessageAsync(merged, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// A step that runs another workflow. Not yet runnable: the step fails with a message that
/// says so.
/// </summary>
internal sealed class SubWorkflowExecutor : WorkflowNodeExecutor
{
    private readonly string _workflowId;

    public SubWorkflowExecutor(string id, string workflowId) : base(id)
    {
        _workflowId = workflowId;
    }

    public override ValueTask<WorkflowMessage> HandleAsync(
        WorkflowMessage message, IWorkflowContext workflowContext,
        CancellationToken cancellationToken = default) =>
        throw new WorkflowBuildException(
            $"internal: step '{this.Id}' runs the workflow '{_workflowId}', which this build cannot " +
            "resolve yet. Sub-workflow execution lands with the run surface.");
}

// ---------------------------------------------------------------------------
// Approval — the only node that pauses, and so the only one with a port.
// ---------------------------------------------------------------------------

/// <summary>Composes what is asked, remembers the message it was asked about, and emits the
/// request for the host to answer.</summary>
internal sealed partial class ApprovalAskExecutor : Executor<WorkflowMessage, WorkflowApprovalRequest>
{
    public const string Scope = "approvals";

    private readonly string _nodeId;
    private readonly string _question;

    public static string Key(string nodeId) => $"pending.{nodeId}";

    public override async ValueTask<WorkflowApprovalRequest> HandleAsync(
        WorkflowMessage message, IWorkflowContext workflowContext,
        CancellationToken cancellationToken = default)
    {
        // The message is stored before the request leaves, because the response comes back as a
        // separate message and the resume step needs the original text.
        await workflowContext.QueueStateUpdateAsync(Key(_nodeId), message, Scope, cancellationToken)
            .ConfigureAwait(false);

        return new WorkflowApprovalRequest(_nodeId, _question, message.Text);
    }
}

/// <summary>Turns the host's answer back into a message — the asked-about text unchanged,
/// with the decision the router reads on the outgoing edges.</summary>
internal sealed partial class ApprovalResumeExecutor : Executor<WorkflowApprovalResponse, WorkflowMessage>
{
    private readonly string _nodeId;
    private readonly string _question;

    public override async ValueTask<WorkflowMessage> HandleAsync(
        WorkflowApprovalResponse response, IWorkflowContext workflowContext,
        CancellationToken cancellationToken = default)
    {
        // With nothing stored, the resume step falls back to a message whose text is the question
        // itself.
        var asked = await workflowContext.ReadStateAsync<WorkflowMessage>(
                ApprovalAskExecutor.Key(_nodeId), ApprovalAskExecutor.Scope, cancellationToken)
            .ConfigureAwait(false) ?? new WorkflowMessage(_question);

        // The answer goes out under the node's id, not the resume executor's, so edges and
        // narration see the one document step.
        return asked with { FromNodeId = _nodeId, Approved = response.Approved };
    }
}

// ---------------------------------------------------------------------------
// The registry — node kinds to executors.
// ---------------------------------------------------------------------------

/// <summary>
/// Maps a document's node kinds to executor factories. The factory returns every binding a
/// node needs: approval is three of them, and the node still wears one id.
/// </summary>
public sealed class WorkflowRegistry
{
    /// <summary>The stock kinds.</summary>
    public static WorkflowRegistry Default { get; } = CreateDefault();

    /// <param name="node">The node the binding is for — its id is the step's identity.</param>
    public delegate IReadOnlyList<ExecutorBinding> WorkflowNodeFactory(
        WorkflowNode node, WorkflowBuildContext context, WorkflowDocument document);

    private readonly Dictionary<string, WorkflowNodeFactory> _factories = new(StringComparer.Ordinal);

    public void Register(string kind, WorkflowNodeFactory factory) =>
        _factories[kind] = factory;

    public bool IsRegistered(string kind) => _factories.ContainsKey(kind);

    /// <summary>Every kind this registry knows.</summary>
    public IEnumerable<string> All() => _factories.Keys;

    public IReadOnlyList<ExecutorBinding> Create(
        WorkflowNode node, WorkflowBuildContext context, WorkflowDocument document)
    {
        // An unknown kind fails the build with an exception rather than skipping the node.
        if (!_factories.TryGetValue(node.Kind, out var factory))
            throw new WorkflowBuildException(
                $"internal: no executor is registered for step type '{node.Kind}'. " +
                "Every executor kind in WorkflowNodeKind must have a factory here — " +
                "a kind without one is the workflow equivalent of a dead button.");
        return factory(node, context, document);
    }

    private static WorkflowRegistry CreateDefault()
    {
        var registry = new WorkflowRegistry();

        // A missing or non-text setting becomes an empty id or name here rather than failing the
        // build.
        registry.Register("agent", (node, ctx, _) => [(ExecutorBinding)new AgentNodeExecutor(
            node.Id, NodeSettings.Text(node, "agentId") ?? "", NodeSettings.Text(node, "prompt"), ctx)]);
        registry.Register("tool", (node, ctx, _) => [(ExecutorBinding)new ToolNodeExecutor(
            node.Id, NodeSettings.Text(node, "tool") ?? "", NodeSettings.Text(node, "input"), ctx)]);
        registry.Register("setVariable", (node, _, _) => [(ExecutorBinding)new SetVariableExecutor(
            node.Id, name: NodeSettings.Text(node, "name") ?? "", NodeSettings.Text(node, "value"))]);
        registry.Register("subWorkflow", (node, _, _) => [(ExecutorBinding)new SubWorkflowExecutor(
            node.Id, NodeSettings.Text(node, "workflowId") ?? "")]);
        registry.Register("output", (node, _, _) => [(ExecutorBinding)new OutputExecutor(node.Id)]);
        // The expected count is the node's incoming edges at build time, so a fan-in with one edge
        // passes every message straight on.
        registry.Register("fanIn", (node, _, document) => [(ExecutorBinding)new FanInExecutor(
            node.Id, document.EdgesTo(node.Id).Count())]);

        // Ask, port and resume share the node id: ask and resume add suffixes and the port keeps
        // it bare.
        registry.Register("approval", (node, _, _) =>
        {
            var id = node.Id;

            return [
                (ExecutorBinding)new ApprovalAskExecutor(id, NodeSettings.Text(node, "question") ?? "Approve this step?"),
                RequestPort.Create<WorkflowApprovalRequest, WorkflowApprovalResponse>(
                    WorkflowExecutorIds.Port(id)),
                (ExecutorBinding)new ApprovalResumeExecutor(id, NodeSettings.Text(node, "question") ?? ""),
            ];
        });

        return registry;
    }
}

/// <summary>
/// Reads a node's free-form document properties: a text property by name, or null when the
/// node has none or it is not text.
/// </summary>
internal static class NodeSettings
{
    /// <summary>
    /// A property that exists but holds a number, object or null reads as missing.
    /// </summary>
    public static string? Text(WorkflowNode node, string property) =>
        node.Properties.TryGetValue(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
