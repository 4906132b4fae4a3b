namespace Ixrito.DataFactory.Application.Notebooks;

/// <summary>
/// Where notebooks are kept.
/// </summary>
public interface INotebookStore
{
    /// <summary>Every notebook.</summary>
    Task<IReadOnlyList<NotebookSummary>> ListAsync(CancellationToken ct = default);

    /// <summary>One notebook's cells and metadata.</summary>
    Task<NotebookDocument> OpenAsync(string id, CancellationToken ct = default);

    /// <summary>The insert-snippet menu's contents.</summary>
    Task<IReadOnlyList<NotebookSnippet>> SnippetsAsync(CancellationToken ct = default);

    /// <summary>The name the attach-target dropdown lists; a draft a user can save needs something valid to point at.</summary>
    Task<IReadOnlyList<string>> ConnectionsAsync(CancellationToken ct = default);
}

/// <summary>Who a notebook belongs to.</summary>
public enum NotebookOwner
{
    /// <summary>
    /// Agent is the first member, so a default NotebookOwner is Agent.
    /// </summary>
    Agent,
    Mine,
}
