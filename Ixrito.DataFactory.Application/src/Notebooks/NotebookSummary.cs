namespace Ixrito.DataFactory.Application.Notebooks;

/// <summary>
/// LastRunLabel formats with the current culture, dropping year and offset, e.g. "05 Mar 14:30".
/// </summary>
public sealed record NotebookSummary(
    string Id,
    string Title,
    string Folder,
    NotebookOwner Owner,
    IReadOnlyList<string> Tags,
    string Connection,
    DateTimeOffset? LastRun,
    DateTimeOffset Updated,
    DateTimeOffset? Committed)
{
    /// <summary>A short label for when the notebook last ran.</summary>
    public string LastRunLabel => LastRun is { } t ? t.ToString("dd MMM HH:mm") : "Not run yet.";
}
