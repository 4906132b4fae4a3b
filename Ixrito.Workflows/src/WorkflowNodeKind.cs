namespace Ixrito.Workflows;

/// <summary>
/// The string vocabulary of node kinds, exposed so callers match on a
/// constant instead of sprinkling "agent"/"tool" literals around. Record
/// literals with the initializer syntax are still the most readable way
/// to WRITE a graph — these constants are for reading one.
/// </summary>
public static class WorkflowNodeKind
{
    /// <summary>
    /// These strings are what Find compares against, so changing one makes graphs that use the old
    /// value unknown. The multi-word kinds are camelCase.
    /// </summary>
    public const string Agent = "agent";
    public const string Tool = "tool";
    public const string Condition = "condition";
    public const string Approval = "approval";
    public const string FanOut = "fanOut";
    public const string FanIn = "fanIn";
    public const string SetVariable = "setVariable";
    public const string SubWorkflow = "subWorkflow";
    public const string Output = "output";

    /// <summary>
    /// The registry — every kind the engine recognizes. Owned HERE so the
    /// editor's palette and the schemas can't drift: to add a node
    /// kind you add it in one place and both pick it up. Execution is the
    /// authority on what a kind MEANS; this is what the builder OFFERS.
    /// Titles are the user's words — never leak "DAG".
    /// </summary>
    public static readonly IReadOnlyList<WorkflowNodeType> All =
    [
        new WorkflowNodeType(Agent, "Agent", "Runs one of your agents.", IsExecutor: true),
        new WorkflowNodeType(Tool, "Tool", "Calls one tool, or a tool from a mounted MCP server.", IsExecutor: true),
        new WorkflowNodeType(Condition, "Condition", "Branches: ordered cases, first match wins, plus a default.", IsExecutor: false),
        new WorkflowNodeType(Approval, "Approval", "Asks a person to approve or deny before continuing.", IsExecutor: true),
        new WorkflowNodeType(FanOut, "Fan out", "Splits into parallel branches.", IsExecutor: false),
        new WorkflowNodeType(FanIn, "Fan in", "Waits for the branches and merges them.", IsExecutor: true),
        new WorkflowNodeType(SetVariable, "Set variable", "Writes a value later nodes can read.", IsExecutor: true),
        new WorkflowNodeType(SubWorkflow, "Sub-workflow", "Runs another workflow as one step.", IsExecutor: true),
        new WorkflowNodeType(Output, "Output", "Terminal: what the run returns.", IsExecutor: true),
    ];

    /// <summary>
    /// This must stay below All, because static fields initialize in textual order and All would
    /// still be null here if moved above it. Entries follow All's order.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
        [.. All.Select(k => k.Kind)];

    /// <summary>
    /// A null kind returns null instead of throwing. Matching is ordinal and case-sensitive, so
    /// "FanOut" or "Agent" is not found. If two entries ever shared a kind, the first would win.
    /// </summary>
    public static WorkflowNodeType? Find(string kind) =>
        kind is null ? null : All.FirstOrDefault(k => k.Kind == kind);

    /// <summary>
    /// False for null and for any casing other than the exact constant.
    /// </summary>
    public static bool IsKnown(string kind) => Find(kind) is not null;

    /// <summary>True for the kinds that only decide where the run goes.</summary>
    public static bool IsRouting(string kind) =>
        Find(kind) is { IsExecutor: false };
}
