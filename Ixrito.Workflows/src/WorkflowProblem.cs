namespace Ixrito.Workflows;

/// <summary>How serious a problem is. Only errors stop a save or a run.</summary>
public enum WorkflowSeverity
{
    /// <summary>The workflow cannot answer correctly as it stands.</summary>
    Error,

    /// <summary>Legal, but looks like a mistake — say something, do not block.</summary>
    Warning,
}

/// <summary>
/// One thing <see cref="WorkflowValidator"/> found wrong. <see cref="NodeId"/> and
/// <see cref="EdgeId"/> tell the editor where to draw the admin's attention; either may be absent
/// for a whole-document problem such as a missing start.
/// </summary>
public sealed record WorkflowProblem(
    string Code,
    WorkflowSeverity Severity,
    string Message,
    string? NodeId = null,
    string? EdgeId = null);
