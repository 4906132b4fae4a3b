using Ixrito.Chat.Storage;
using Ixrito.Workflows;

namespace Ixrito.Chat.Application;

/// <summary>
/// What a save did with a workflow. <c>Refusal</c> is set when the save was
/// refused; <c>Problems</c> lists the problems found in the workflow.
/// </summary>
public sealed record WorkflowSaveResult(
    WorkflowData Saved,
    string? Refusal,
    IReadOnlyList<WorkflowProblem> Problems)
{
    /// <summary>
    /// Ok depends only on Refusal, so a save with Problems listed still counts.
    /// </summary>
    public bool Ok => Refusal is null;
}
