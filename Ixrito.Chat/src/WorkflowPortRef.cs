namespace Ixrito.Chat;

/// <summary>A specific port on a specific node.</summary>
public readonly record struct WorkflowPortRef(string NodeId, WorkflowPortSide Side, int Index);
