namespace Ixrito.DataFactory.Application.Notebooks;

/// <summary>A reusable snippet with its group, label and body.</summary>
public sealed record NotebookSnippet(string Group, string Label, string Body);
