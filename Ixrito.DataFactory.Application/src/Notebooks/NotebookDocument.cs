namespace Ixrito.DataFactory.Application.Notebooks;

/// <summary>
/// A notebook: the metadata plus the ordered cells with their authored source.
/// </summary>
public sealed record NotebookDocument(NotebookSummary Summary, IReadOnlyList<NotebookCellSeed> Cells);

/// <summary>One cell as it is stored: either markdown or a cell of a language, with its options.</summary>
public sealed record NotebookCellSeed(
    bool IsMarkdown,
    string Source,
    string? ConnectionOverride,
    int TimeoutSeconds,
    bool Cache);
