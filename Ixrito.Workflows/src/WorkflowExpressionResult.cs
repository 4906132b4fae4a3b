namespace Ixrito.Workflows;

/// The outcome of checking an expression: whether it is valid, and the error when it is not.
public readonly record struct WorkflowExpressionResult(bool Ok, string? Error);
