namespace Ixrito.DataFactory.Application.Notebooks;

/// <summary>One folder of the notebook tree with the notebooks in it.</summary>
public sealed record NotebookTreeNode(string Folder, IReadOnlyList<NotebookSummary> Notebooks);
