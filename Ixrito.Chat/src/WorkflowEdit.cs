namespace Ixrito.Chat;

/// <summary>
/// One user edit on the workflow graph: its kind, a key under which repeated edits
/// can be coalesced, and a summary.
/// </summary>
public sealed record WorkflowEdit(WorkflowEditKind Kind, string CoalesceKey, string Summary);
