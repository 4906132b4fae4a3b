namespace Ixrito.Workflows;

/// One entry of the node-kind registry: the kind string a document stores, the title a new step
/// of that kind gets, what the step does, and whether it runs as an executor or only routes.
public sealed record WorkflowNodeType(string Kind, string DefaultTitle, string Description, bool IsExecutor);
