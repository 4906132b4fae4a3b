namespace Ixrito.Chat;

/// <summary>Row of the workflow library list.</summary>
public sealed record WorkflowLibraryRow(string Id, string Name, int NodeCount)
{
    /// <summary>Number of validation errors.</summary>
    public int ErrorCount { get; init; }
}
