using Ixrito.Chat.Storage;


namespace Ixrito.Chat.Application;

/// <summary>
/// Creates, edits, and removes projects, and attaches documents to one. Every change ends in an attempt
/// to publish the result.
/// </summary>
public sealed class ProjectService
{
    private readonly IChatStore _store;
    private readonly ISparkSync _sync;
    private readonly TimeProvider _clock;

    public ProjectService(IChatStore store, ISparkSync sync, TimeProvider clock)
    {
        _store = store;
        _sync = sync;
        _clock = clock;
    }

    /// <summary>
    /// Returns the project to save for an edit, or <see langword="null"/> when there is nothing to keep —
    /// an edit without a name is dismissed as nothing rather than saved as a nameless project.
    /// </summary>
    /// <param name="existing">The project being edited, or <see langword="null"/> for a new one.</param>
    /// <param name="edit">What the form ended with.</param>
    public ChatProjectData? Prepare(ChatProjectData? existing, ProjectEdit edit)
    {
        // Whitespace-only names count as missing, so nothing is created or overwritten.
        if (string.IsNullOrWhiteSpace(edit.Name))
        {
            return null;
        }

        DateTime now = _clock.GetUtcNow().UtcDateTime;
        // A new project gets a 32-character hex id with no dashes and an empty name that the next
        // line replaces; an existing one keeps its id.
        ChatProjectData project = existing ?? ChatProjectData.Create(Guid.NewGuid().ToString("n"), "", now);
        return project with
        {
            Name = edit.Name.Trim(),
            Memory = edit.Memory,
            Folders = edit.Folders,
            UpdatedUtc = now,
        };
    }

    /// <summary>
    /// Saves a project locally, then publishes it.
    /// </summary>
    public async Task SaveAsync(
        ChatProjectData project,
        Action? afterLocalWrite,
        CancellationToken ct)
    {
        await _store.SaveProjectAsync(project, ct);
        // Runs after the local save and before publishing, so the caller can refresh without
        // waiting on sync; it is skipped if the save throws.
        afterLocalWrite?.Invoke();
        await _sync.SyncAsync(ct);
    }

    /// <summary>
    /// Removes a project here and from the shared folder.
    /// </summary>
    public async Task DeleteAsync(string projectId, Action? afterLocalWrite, CancellationToken ct)
    {
        await _store.DeleteProjectAsync(projectId, ct);
        // Local removal comes first; if the remote delete throws, the callback never runs even
        // though the project is already gone here.
        await _sync.DeleteProjectRemoteAsync(projectId, ct);
        afterLocalWrite?.Invoke();
    }

    /// <summary>
    /// Attaches a document to a project and publishes the result.
    /// </summary>
    public async Task<ChatProjectData?> AddDocumentAsync(
        string projectId,
        ProjectDocument document,
        CancellationToken ct)
    {
        IReadOnlyList<ChatProjectData> existing = await _store.ListProjectsAsync(ct);
        ChatProjectData? current = existing.FirstOrDefault(p => p.Id == projectId);
        // An unknown project id returns null and saves or syncs nothing.
        if (current is null)
        {
            return null;
        }

        // Replace by name rather than blindly appending, so re-attaching the same file updates its
        // status instead of listing it twice.
        ChatProjectData updated = current with
        {
            Documents =
            [
                .. current.Documents.Where(d => d.Name != document.Name),
                document,
            ],
            UpdatedUtc = _clock.GetUtcNow().UtcDateTime,
        };
        // The project is written locally before publishing, so a failed sync still leaves the
        // attached document saved.
        await _store.SaveProjectAsync(updated, ct);
        await _sync.SyncAsync(ct);
        return updated;
    }
}
