namespace Ixrito.Chat;

using System.Collections.Generic;

/// <summary>One declared run-time input field.</summary>
public sealed record WorkflowInputField(
    string Name,
    string Label,
    WorkflowInputKind Kind,
    bool Required = false,
    string? Default = null,
    IReadOnlyList<string>? Choices = null);

/// <summary>One runtime trace event.</summary>
public sealed record WorkflowTraceEvent(
    WorkflowTraceKind Kind,
    string Step,
    string Detail = "");

/// <summary>One static validation issue.</summary>
public sealed record WorkflowIssue(
    string Code,
    WorkflowIssueSeverity Severity,
    string Message,
    string? NodeId = null,
    string? EdgeId = null);
