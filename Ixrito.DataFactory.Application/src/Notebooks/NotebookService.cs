/*
 * Wraps a notebook store. Open and connection calls pass straight through, while snippet and
 * notebook lists are reshaped for display. Snippet groups follow a fixed order for known names.
 * Notebooks are filtered by a search that ignores case, then grouped by folder, with folders and
 * titles sorted ignoring case.
 */
namespace Ixrito.DataFactory.Application.Notebooks;

public sealed class NotebookService(INotebookStore store)
{
    readonly INotebookStore _store = store;

    public Task<NotebookDocument> OpenAsync(string id, CancellationToken ct = default)
        => _store.OpenAsync(id, ct);

    public Task<IReadOnlyList<string>> ConnectionsAsync(CancellationToken ct = default)
        => _store.ConnectionsAsync(ct);

    static readonly string[] GroupOrder = ["Datasets", "Profiling", "Shaping"];

    public async Task<IReadOnlyList<(string Group, IReadOnlyList<NotebookSnippet> Items)>> SnippetGroupsAsync(CancellationToken ct = default)
    {
        var all = await _store.SnippetsAsync(ct).ConfigureAwait(false);
        return all
            .GroupBy(s => s.Group)
            .OrderBy(g =>
            {
                var i = Array.IndexOf(GroupOrder, g.Key);
                // Unlisted groups get int.MaxValue, so they sort after the known ones. Because
                // OrderBy is stable, they keep the order in which they first appear.
                return i < 0 ? int.MaxValue : i;
            })
            .Select(g => (g.Key, (IReadOnlyList<NotebookSnippet>)[.. g]))
            .ToArray();
    }

    public async Task<IReadOnlyList<NotebookTreeNode>> TreeAsync(string? search = null, CancellationToken ct = default)
    {
        var all = await _store.ListAsync(ct).ConfigureAwait(false);
        // The search filter runs before grouping, so folders with no matching notebook are left
        // out of the tree.
        var kept = all.Where(n => Matches(n, search)).ToArray();
        return kept
            .GroupBy(n => n.Folder)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new NotebookTreeNode(g.Key, [.. g.OrderBy(n => n.Title, StringComparer.OrdinalIgnoreCase)]))
            .ToArray();
    }

    /// <summary>
    /// The caller passes whether any notebooks exist. This picks between a message for a search
    /// with no matches and one for an empty store.
    /// </summary>
    public static string EmptyMessage(bool anyExist)
        => anyExist ? "No notebook matches this search." : "No notebooks yet";

    /// <summary>
    /// A null, empty or whitespace query matches every notebook.
    /// </summary>
    static bool Matches(NotebookSummary n, string? q)
        => string.IsNullOrWhiteSpace(q)
        || n.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
        || n.Owner.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
        || n.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase));
}
