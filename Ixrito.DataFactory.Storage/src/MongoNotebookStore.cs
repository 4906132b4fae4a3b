/*
 * Backs notebook editing with MongoDB: notebooks, reusable snippets and the connection ids a
 * notebook can pick, read from the linked-services collection. Reads map stored records to domain
 * types. A save flattens a notebook's summary and cells into one record and upserts it by id.
 * Updated is stamped from the shared clock at save time, not taken from the notebook.
 */
using Ixrito.DataFactory.Application.Notebooks;
using MongoDB.Driver;

using Ixrito.Persistence;

namespace Ixrito.DataFactory.Storage;

public sealed class MongoNotebookStore : INotebookStore
{
    /// <summary>
    /// Comes from FactoryDatabase; only SaveAsync reads it, to set Updated.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly IMongoCollection<NotebookDocumentRecord> _notebooks;
    private readonly IMongoCollection<SnippetDocument> _snippets;
    private readonly IMongoCollection<LinkedServiceDocument> _services;

    public MongoNotebookStore(FactoryDatabase database)
    {
        _clock = database.Clock;
        _notebooks = database.Db.GetCollection<NotebookDocumentRecord>("notebooks");
        _snippets = database.Db.GetCollection<SnippetDocument>("snippets");
        _services = database.Db.GetCollection<LinkedServiceDocument>("linkedServices");
    }

    public async Task<IReadOnlyList<NotebookSummary>> ListAsync(CancellationToken ct = default)
    {
        // Notebooks are grouped by folder and ordered by title within each folder.
        List<NotebookDocumentRecord> docs = await _notebooks
            .Find(Builders<NotebookDocumentRecord>.Filter.Empty)
            .SortBy(n => n.Folder)
            .ThenBy(n => n.Title)
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToSummary())];
    }

    public async Task<NotebookDocument?> OpenAsync(string id, CancellationToken ct = default)
    {
        NotebookDocumentRecord? record =
            await _notebooks.Find(n => n.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // A missing id yields null rather than an exception.
        return record?.ToDomain();
    }

    public async Task<IReadOnlyList<NotebookSnippet>> SnippetsAsync(CancellationToken ct = default)
    {
        List<SnippetDocument> docs = await _snippets.Find(Builders<SnippetDocument>.Filter.Empty)
            .SortBy(s => s.Group)
            .ThenBy(s => s.Label)
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public async Task<IReadOnlyList<string>> ConnectionsAsync(CancellationToken ct = default)
    {
        // All linked services are returned whatever their stored Health, as plain ids in id order.
        return await _services.Find(Builders<LinkedServiceDocument>.Filter.Empty)
            .SortBy(s => s.Id)
            .Project(s => s.Id)
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public Task SaveAsync(NotebookDocument notebook, CancellationToken ct = default)
    {
        NotebookSummary summary = notebook.Summary;
        // Tags and Cells are copied into new lists. LastRun passes through StoredTime.Store, while
        // Committed stays null when absent and is otherwise converted to UTC.
        NotebookDocumentRecord doc = new NotebookDocumentRecord
        {
            Id = summary.Id,
            Title = summary.Title,
            Folder = summary.Folder,
            Owner = summary.Owner.ToString(),
            Tags = summary.Tags.ToList(),
            Connection = summary.Connection,
            LastRun = StoredTime.Store(summary.LastRun),
            Updated = _clock.GetUtcNow().UtcDateTime,
            Committed = summary.Committed?.UtcDateTime,
            Cells = notebook.Cells.Select(NotebookCellDocument.From).ToList()
        };

        // With IsUpsert a new id inserts the record, and an existing one is replaced whole. Any
        // stored field not set above is dropped.
        return _notebooks.ReplaceOneAsync(
            n => n.Id == doc.Id,
            doc,
            new ReplaceOptions { IsUpsert = true },
            ct);
    }
}
