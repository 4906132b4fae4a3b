using System.Text.Json;

namespace Ixrito.Workflows;

/// A name an expression may refer to, its type, and what put it there.
public sealed record WorkflowSymbol(string Path, WorkflowValueType Type, string Origin);

/// The names a flow's expressions can read: the run's inputs, and the variables its steps set.
public sealed class WorkflowScope
{
    readonly List<WorkflowSymbol> _symbols = new();
    public IReadOnlyList<WorkflowSymbol> Symbols => _symbols;

    /// One of the run's inputs. Its type is the declared one.
    public WorkflowScope Input(string name, WorkflowValueType type = WorkflowValueType.Text)
    {
        // Names are not deduplicated; adding the same input twice gives two symbols.
        _symbols.Add(new WorkflowSymbol($"Workflow.Inputs.{name}", type, "run input"));
        return this;
    }

    /// A value written by 'writtenBy'.
    public WorkflowScope Local(string name, WorkflowValueType type, string writtenBy)
    {
        _symbols.Add(new WorkflowSymbol($"Local.{name}", type, writtenBy));
        return this;
    }

    /// Every input of the document, both as a run input and as a local, and every variable a setVariable step names.
    public static WorkflowScope ForDocument(WorkflowDocument document)
    {
        var scope = new WorkflowScope();
        // Inputs with blank names are skipped. Each remaining input yields two symbols: a number
        // input "city" gives Workflow.Inputs.city and Local.city, both typed Number.
        foreach (var input in document.Inputs.Where(i => !string.IsNullOrWhiteSpace(i.Name)))
        {
            scope.Input(input.Name, TypeOf(input.Type));
            scope.Local(input.Name, TypeOf(input.Type), "the run's input form");
        }

        // The kind is matched case-sensitively, so "SetVariable" is not included.
        foreach (var node in document.Nodes.Where(n => n.Kind == "setVariable"))
        {
            // GetString throws when "name" holds a number or object; a JSON null gives null and
            // the step is skipped.
            var name = node.Properties.TryGetValue("name", out var value) ? value.GetString() : null;
            if (!string.IsNullOrWhiteSpace(name))
                scope.Local(name, WorkflowValueType.Text, node.Title ?? node.Id);
        }

        return scope;
    }

    /// <summary>
    /// Matching ignores case. Null and unknown types, "choice" among them, become Text.
    /// </summary>
    static WorkflowValueType TypeOf(string? declared) =>
        declared?.ToLowerInvariant() switch
        {
            "number" => WorkflowValueType.Number,
            "boolean" => WorkflowValueType.Boolean,
            "json" => WorkflowValueType.Json,
            _ => WorkflowValueType.Text,
        };
}
