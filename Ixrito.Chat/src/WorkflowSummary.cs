namespace Ixrito.Chat;

/// <summary>
/// One workflow as it appears in its list — enough to show a good list and open a workflow, without materializing the whole
/// file into a <see cref="WorkflowGraph"/>. Produced by the <see cref="IWorkflowStore"/>.
/// </summary>
public record struct WorkflowSummary(string Name, string? Description, string FilePath, int StepCount, int EdgeCount, int WarningCount);
