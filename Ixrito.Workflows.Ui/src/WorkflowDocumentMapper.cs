using System.Text.Json;
using Ixrito.Chat;

namespace Ixrito.Workflows.Ui;

/// <summary>
/// Translates between the canvas presentation model (<see cref="WorkflowGraph"/>) and the portable
/// workflow document (<see cref="WorkflowDocument"/>). The canvas owns its own node/edge model so it
/// stays independent; this is the seam that keeps the designer and the runtime decoupled.
/// </summary>
public static class WorkflowDocumentMapper
{
    /// <summary>Capture the presentation state as a workflow document, preserving block parameters.</summary>
    public static WorkflowDocument ToDocument(WorkflowGraph graph, string name = "", WorkflowDocument? original = null)
    {
        // Description, version and inputs are not held by the canvas, so they come from the
        // original document, or from defaults when there is none. Without a start node, the
        // start is the first step nothing connects into (a start draws no inputs); an empty
        // canvas has none.
        var document = new WorkflowDocument
        {
            Name = name,
            Description = original?.Description ?? "",
            Version = original?.Version ?? 1,
            Start = (graph.Nodes.FirstOrDefault(n => n.IsStart)
                ?? graph.Nodes.FirstOrDefault(n => !graph.Edges.Any(e => e.To.NodeId == n.Id)))?.Id ?? "",
            Inputs = original is null ? [] : [.. original.Inputs],
        };

        foreach (var node in graph.Nodes)
        {
            var block = new WorkflowNode
            {
                Id = node.Id,
                Kind = KindOf(node.Kind),
                Title = node.Title,
                X = node.Position.X,
                Y = node.Position.Y,
            };

            // Keep the other parameters the author set on the block.
            var previous = original?.Node(node.Id);
            // Copy old parameters only when the kind is unchanged; a block switched to another
            // kind starts with no parameters, since they belong to the old kind.
            if (previous is not null && previous.Kind == block.Kind)
            {
                foreach (var entry in previous.Properties)
                {
                    block.Properties[entry.Key] = entry.Value;
                }
            }

            // The block's main setting is the one the inspector edits.
            var setting = SettingOf(node.Kind);
            if (setting is not null)
            {
                if (string.IsNullOrWhiteSpace(node.Detail))
                {
                    // An empty detail drops the key instead of saving an empty string, so ToGraph
                    // reads it back as "" either way.
                    block.Properties.Remove(setting);
                }
                else
                {
                    // Stored as a JSON string so ToGraph, which accepts only string values, can
                    // read it back into the detail.
                    block.Properties[setting] = Text(node.Detail);
                }
            }

            document.Nodes.Add(block);
        }

        foreach (var edge in graph.Edges)
        {
            document.Edges.Add(new WorkflowEdge
            {
                Id = edge.Id,
                From = edge.From.NodeId,
                To = edge.To.NodeId,
                When = string.IsNullOrWhiteSpace(edge.Condition) ? null : edge.Condition,
                Order = edge.From.Index,
            });
        }

        return document;
    }

    /// <summary>Rebuild the presentation model from a workflow document.</summary>
    public static WorkflowGraph ToGraph(WorkflowDocument document)
    {
        var graph = new WorkflowGraph();

        foreach (var node in document.Nodes)
        {
            // Unknown kind strings fall back to Output, and KindOf maps Output back to "output",
            // so an unknown kind does not survive a round trip.
            var kind = StepOf(node.Kind);
            graph.Nodes.Add(new WorkflowGraphNode
            {
                Id = node.Id,
                Kind = kind,
                Title = node.Title ?? "",
                Detail = SettingOf(kind) is { } setting && node.Properties.TryGetValue(setting, out var value)
                    && value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? ""
                        : "",
                Position = new SkiaSharp.SKPoint((float)node.X, (float)node.Y),
                OutPortCount = OutPorts(kind, document, node.Id),
                IsStart = node.Id == document.Start,
            });
        }

        foreach (var edge in document.Edges)
        {
            graph.Edges.Add(new WorkflowGraphEdge
            {
                Id = edge.Id,
                From = new WorkflowPortRef(edge.From, WorkflowPortSide.Out, edge.Order),
                To = new WorkflowPortRef(edge.To, WorkflowPortSide.In, 0),
                Condition = edge.When ?? "",
            });
        }

        return graph;
    }

    /// <summary>Enough output ports to keep each outgoing edge's slot.</summary>
    private static int OutPorts(WorkflowStepKind kind, WorkflowDocument document, string nodeId)
    {
        if (kind == WorkflowStepKind.Output)
        {
            // Output blocks end the flow and get no out port, even if the document lists edges
            // leaving them.
            return 0;
        }
        // Ports are numbered from zero, so an edge with Order 2 needs three ports; a block with no
        // outgoing edges still gets one.
        return Math.Max(1, document.EdgesFrom(nodeId).Select(e => e.Order + 1).DefaultIfEmpty(1).Max());
    }

    public static IReadOnlyList<WorkflowInputField> ToInputFields(WorkflowDocument document)
    {
        var list = new List<WorkflowInputField>();
        list.AddRange(document.Inputs.Select(input => new WorkflowInputField(
            input.Name,
            string.IsNullOrWhiteSpace(input.Label) ? input.Name : input.Label,
            input.Type?.ToLowerInvariant() switch
            {
                "number" => WorkflowInputKind.Number,
                "boolean" => WorkflowInputKind.Boolean,
                "choice" => WorkflowInputKind.Choice,
                "json" => WorkflowInputKind.Json,
                _ => WorkflowInputKind.Text,
            },
            input.Required,
            input.Default,
            input.Choices)));
        return list.AsReadOnly();
    }

    public static IReadOnlyList<WorkflowIssue> ToIssues(IReadOnlyList<WorkflowProblem> problems)
    {
        var list = new List<WorkflowIssue>();
        list.AddRange(problems.Select(p => new WorkflowIssue(
            p.Code,
            p.Severity == WorkflowSeverity.Error ? WorkflowIssueSeverity.Error : WorkflowIssueSeverity.Warning,
            p.Message,
            p.NodeId,
            p.EdgeId)));
        return list.AsReadOnly();
    }

    private static JsonElement Text(string value) => JsonSerializer.SerializeToElement(value);

    private static string KindOf(WorkflowStepKind kind) => kind switch
    {
        WorkflowStepKind.Agent => "agent",
        WorkflowStepKind.Tool => "tool",
        WorkflowStepKind.Condition => "condition",
        WorkflowStepKind.Approval => "approval",
        WorkflowStepKind.FanOut => "fanOut",
        WorkflowStepKind.FanIn => "fanIn",
        WorkflowStepKind.SetVariable => "setVariable",
        WorkflowStepKind.SubWorkflow => "subWorkflow",
        _ => "output",
    };

    private static WorkflowStepKind StepOf(string kind) => kind switch
    {
        "agent" => WorkflowStepKind.Agent,
        "tool" => WorkflowStepKind.Tool,
        "condition" => WorkflowStepKind.Condition,
        "approval" => WorkflowStepKind.Approval,
        "fanOut" => WorkflowStepKind.FanOut,
        "fanIn" => WorkflowStepKind.FanIn,
        "setVariable" => WorkflowStepKind.SetVariable,
        "subWorkflow" => WorkflowStepKind.SubWorkflow,
        _ => WorkflowStepKind.Output,
    };

    /// <summary>The block parameter each block edits directly in the inspector.</summary>
    private static string? SettingOf(WorkflowStepKind kind) => kind switch
    {
        WorkflowStepKind.Agent => "agentId",
        WorkflowStepKind.Tool => "tool",
        WorkflowStepKind.Approval => "question",
        WorkflowStepKind.SetVariable => "name",
        WorkflowStepKind.SubWorkflow => "workflowId",
        WorkflowStepKind.Output => "returns",
        _ => null,
    };
}
