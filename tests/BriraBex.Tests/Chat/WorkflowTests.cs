/*
 * Builds small workflow documents in code, runs them through WorkflowRun, and reads which steps
 * finished from the streamed deltas. Routing is the shared base: it sets amount from the message,
 * then a condition step picks one of two outputs by edge guard and order, and several tests copy
 * and alter it. Other tests cover building a document from the drawing canvas and keeping an
 * output's detail through JSON. The rest cover refusing an unknown variable before a run and how
 * expressions evaluate.
 */
using System.Text.Json;
using Ixrito.Chat;
using Ixrito.Chat.Agents;
using Ixrito.Workflows;
using Ixrito.Workflows.Ui;
using SkiaSharp;

namespace BriraBex.Tests.Chat;

public sealed class WorkflowTests
{
    private static WorkflowNode Node(string id, string kind, string title, params (string Key, string Value)[] properties)
    {
        var node = new WorkflowNode { Id = id, Kind = kind, Title = title };
        // Each property value is stored as a JSON string element.
        foreach (var (key, value) in properties) node.Properties[key] = JsonSerializer.SerializeToElement(value);
        return node;
    }

    /// <summary>
    /// The guarded edge e2 has Order 0 and is tried first; e3, with no guard and Order 1, is taken
    /// when e2's guard fails, as the runs below show.
    /// </summary>
    private static WorkflowDocument Routing() => new()
    {
        Name = "Route orders",
        Start = "read",
        Inputs = [new WorkflowInput { Name = "region" }],
        Nodes =
        [
            Node("read", WorkflowNodeKind.SetVariable, "Read amount", ("name", "amount")),
            Node("route", WorkflowNodeKind.Condition, "Big enough?"),
            Node("big", WorkflowNodeKind.Output, "Large order"),
            Node("small", WorkflowNodeKind.Output, "Small order"),
        ],
        Edges =
        [
            new WorkflowEdge { Id = "e1", From = "read", To = "route" },
            new WorkflowEdge { Id = "e2", From = "route", To = "big", When = "=Local.amount > 100 and not (region = 'test')", Order = 0 },
            new WorkflowEdge { Id = "e3", From = "route", To = "small", Order = 1 },
        ],
    };

    private static async Task<List<ChatDelta>> RunAsync(WorkflowDocument document, string message, Dictionary<string, string>? inputs = null)
    {
        // No agents are available to the run, and the inputs default to an empty set.
        var run = new WorkflowRun(document, new WorkflowBuildContext(NoWorkflowAgents.Instance, [])) { Inputs = inputs ?? [] };
        var deltas = new List<ChatDelta>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await foreach (var delta in run.StreamAsync(new ChatRequest("", [new ChatMessage(ChatRole.User, message)]), timeout.Token))
            deltas.Add(delta);
        return deltas;
    }

    /// <summary>
    /// Titles of the steps whose tool delta reached the Done phase, in stream order.
    /// </summary>
    private static List<string> Finished(List<ChatDelta> deltas) =>
        [.. deltas.Where(d => d.Tool is { Phase: ChatToolPhase.Done }).Select(d => d.Tool!.Name)];

    [Fact]
    public async Task A_run_takes_the_branch_its_condition_picks()
    {
        Assert.DoesNotContain(WorkflowValidator.Validate(Routing()), p => p.Severity == WorkflowSeverity.Error);

        // With 250 and region west, 250 > 100 holds and region is not 'test', so e2 routes to the
        // large order, whose output echoes 250.
        var large = await RunAsync(Routing(), "250", new() { ["region"] = "west" });
        Assert.Equal(["Read amount", "Large order"], Finished(large));
        Assert.Contains(large, d => d.TextDelta == "250");
        Assert.Equal("stop", large[^1].FinishReason);

        Assert.Equal(["Read amount", "Small order"], Finished(await RunAsync(Routing(), "40")));
        // Region TEST equals 'test' when text is compared ignoring case, so the not makes e2 fail
        // and the small order is taken.
        Assert.Equal(["Read amount", "Small order"], Finished(await RunAsync(Routing(), "250", new() { ["region"] = "TEST" })));
    }

    [Fact]
    public async Task A_condition_reached_from_two_steps_routes_the_message_of_each()
    {
        var document = Routing();
        // Inserts a second condition after read; redirecting the first edge, e1, to it sends each
        // message through split before route.
        document.Nodes.InsertRange(1, [Node("split", WorkflowNodeKind.Condition, "Split"),
            Node("a", WorkflowNodeKind.SetVariable, "Path A", ("name", "amount")),
            Node("b", WorkflowNodeKind.SetVariable, "Path B", ("name", "amount"))]);
        document.Edges[0].To = "split";
        document.Edges.AddRange([
            new WorkflowEdge { Id = "e4", From = "split", To = "a", When = "amount > 100", Order = 0 },
            new WorkflowEdge { Id = "e5", From = "split", To = "b", Order = 1 },
            new WorkflowEdge { Id = "e6", From = "a", To = "route" },
            new WorkflowEdge { Id = "e7", From = "b", To = "route" }]);

        // 40 fails the amount > 100 guard, so split goes to Path B, and route, reached from Path
        // B, sends the message on to the small order.
        Assert.Equal(["Read amount", "Path B", "Small order"], Finished(await RunAsync(document, "40")));
    }

    [Fact]
    public async Task A_workflow_drawn_on_the_canvas_starts_at_its_first_step_and_runs()
    {
        var canvas = new WorkflowCanvas();
        var set = canvas.AddNode(WorkflowStepKind.SetVariable, new SKPoint(0, 0));
        set.Detail = "amount";
        var output = canvas.AddNode(WorkflowStepKind.Output, new SKPoint(0, 200));
        // Ports are joined from Out 0 to In 0; the document's start is expected to be the set
        // step, and the steps run under their default titles.
        canvas.Graph.Edges.Add(new WorkflowGraphEdge { Id = "e1", From = new(set.Id, WorkflowPortSide.Out, 0), To = new(output.Id, WorkflowPortSide.In, 0) });

        var document = WorkflowDocumentMapper.ToDocument(canvas.Graph, "Echo");
        Assert.Equal(set.Id, document.Start);
        Assert.Equal(["Set variable", "Output"], Finished(await RunAsync(document, "250")));
    }

    [Fact]
    public void An_output_steps_returns_is_kept_when_saved_and_reopened()
    {
        var graph = new WorkflowGraph();
        graph.Nodes.Add(new WorkflowGraphNode { Id = "done", Kind = WorkflowStepKind.Output, Title = "Output", Detail = "the amount" });
        // Serializes and deserializes the document, then maps it back to a graph, to check that
        // the output's Detail survives both.
        var stored = WorkflowJson.Deserialize(WorkflowJson.Serialize(WorkflowDocumentMapper.ToDocument(graph, "Echo")));
        Assert.Equal("the amount", Assert.Single(WorkflowDocumentMapper.ToGraph(stored).Nodes).Detail);
    }

    [Fact]
    public async Task A_condition_naming_an_unknown_variable_is_refused_before_it_runs()
    {
        var document = Routing();
        // With the variable misspelled, the validator reports one error naming it, and a run stops
        // with a single refusal delta instead of routing.
        document.Edges[1].When = "amout > 100";
        var problem = Assert.Single(WorkflowValidator.Validate(document), p => p.Severity == WorkflowSeverity.Error);
        Assert.Contains("'amout' is not an input", problem.Message);

        var refused = Assert.Single(await RunAsync(document, "250"));
        Assert.StartsWith("This workflow cannot run yet:", refused.TextDelta);
        Assert.Equal("stop", refused.FinishReason);
    }

    [Fact]
    public void Expressions_compare_numbers_as_numbers_text_ignoring_case_and_fail_closed()
    {
        var vars = new Dictionary<string, string> { ["count"] = "9", ["status"] = "Open", ["flag"] = "True", ["name"] = "Ada" };
        var inputs = new HashSet<string> { "count" };
        bool Eval(string expression) => WorkflowExpression.EvaluateBool(expression, vars, inputs);

        Assert.True(Eval("Workflow.Inputs.count < 10"));         // 9 < 10 as numbers, not as text
        // A leading = is allowed, and a single = compares: 9 * 2 + 1 is 19.
        Assert.True(Eval("=count * 2 + 1 = 19"));
        Assert.True(Eval("status == \"OPEN\" && flag = true"));
        // & joins text, so Ada! matches ada! ignoring case, and the or is already true on its left
        // side.
        Assert.True(Eval("name & '!' = 'ada!' or missing"));
        Assert.True(Eval("not (missing <> '')"));                // a name with no value reads as blank
        Assert.False(Eval("Workflow.Inputs.status = 'Open'"));  // status is no input of the run
        // Division by zero, a dangling operator, an unclosed parenthesis and an empty expression
        // all evaluate to false.
        Assert.False(Eval("count / 0 > 1"));
        Assert.False(Eval("count >"));
        Assert.False(Eval("(count > 1"));
        Assert.False(Eval(""));

        // Check works from a declared scope: count as a number input, and status as text set by
        // the step titled Set status.
        var scope = new WorkflowScope().Input("count", WorkflowValueType.Number).Local("status", WorkflowValueType.Text, "Set status");
        Assert.True(WorkflowExpression.Check("=Workflow.Inputs.count > 1 and status = 'x'", scope).Ok);
        Assert.Contains("never closed", WorkflowExpression.Check("(status > 1", scope).Error);
        Assert.Contains("'price' is not an input", WorkflowExpression.Check("price > 1", scope).Error);
        Assert.True(WorkflowExpression.IsExpression("  =1") && !WorkflowExpression.IsExpression("plain"));
    }
}
