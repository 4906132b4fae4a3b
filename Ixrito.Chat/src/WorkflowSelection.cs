/*
 * Holds selected node and edge ids as two read-only lists, with a shared empty instance and
 * membership checks that scan each list.
 */
namespace Ixrito.Chat;

/// <summary>The current node/edge selection.</summary>
public readonly record struct WorkflowSelection(IReadOnlyList<string> NodeIds, IReadOnlyList<string> EdgeIds)
{
    public static WorkflowSelection None { get; } = new(Array.Empty<string>(), Array.Empty<string>());

    public bool IsEmpty => NodeIds.Count == 0 && EdgeIds.Count == 0;

    /// <summary>
    /// Compares ids by ordinary string equality, so matching is case-sensitive.
    /// </summary>
    public bool HasNode(string id) => NodeIds.Contains(id);

    public bool HasEdge(string id) => EdgeIds.Contains(id);
}
