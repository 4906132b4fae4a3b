using Ixrito.Workflows;
using Microsoft.Agents.AI.Workflows;

namespace Ixrito.Chat.Agents;

/// <summary>
/// Which executor an id belongs to — the approval step alone is three executors wearing one
/// node's name.
/// </summary>
public static class WorkflowExecutorIds
{
    private const string AskSuffix = ".ask";
    private const string ResumeSuffix = ".resume";

    public static string Ask(string nodeId) => nodeId + AskSuffix;

    /// <summary>
    /// The port takes the node's bare id, which is why the step is reported under its document name
    /// while it waits.
    /// </summary>
    public static string Port(string nodeId) => nodeId;

    public static string Resume(string nodeId) => nodeId + ResumeSuffix;

    /// <summary>
    /// An id is internal by suffix alone, so a document node whose own id ends in ".ask" or
    /// ".resume" is treated as internal.
    /// </summary>
    public static bool IsInternal(string executorId) =>
        executorId.EndsWith(AskSuffix, StringComparison.Ordinal)
        || executorId.EndsWith(ResumeSuffix, StringComparison.Ordinal);

    /// <summary>
    /// The document step an executor id names, or null for the approval step's internal
    /// executors and for ids the document does not hold.
    /// </summary>
    public static string? NodeOf(string executorId, WorkflowDocument document) =>
        IsInternal(executorId)
            ? null
            : document.Node(executorId) is not null ? executorId : null;
}
