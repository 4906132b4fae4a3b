/*
 * Maps saved notebooks and their cells between stored documents and the application's notebook
 * types. Owner is stored as an enum name and parsed back, and each time passes through
 * StoredTime.ToUtc on the way out. Extra stored elements are ignored, so documents carrying fields
 * not modelled here still load.
 */
using Ixrito.DataFactory.Application.Notebooks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.DataFactory.Storage;

/// <summary>One saved notebook in the <c>notebooks</c> collection.</summary>
[BsonIgnoreExtraElements]
public sealed class NotebookDocumentRecord
{
    [BsonId] public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Folder { get; set; } = "";
    /// <summary>
    /// Stored as the NotebookOwner name. A document without this field reads as Agent, and
    /// Enum.Parse in ToSummary throws if the stored text is not a member name.
    /// </summary>
    public string Owner { get; set; } = nameof(NotebookOwner.Agent);
    /// <summary>
    /// ToSummary copies this list, so the summary does not share it with the record.
    /// </summary>
    public List<string> Tags { get; set; } = [];
    public string Connection { get; set; } = "";
    public List<NotebookCellDocument> Cells { get; set; } = [];
    public DateTime? LastRun { get; set; }
    public DateTime Updated { get; set; }
    public DateTime? Committed { get; set; }

    public NotebookSummary ToSummary() =>
        new(Id, Title, Folder, Enum.Parse<NotebookOwner>(Owner), [.. Tags], Connection,
            Ixrito.Persistence.StoredTime.ToUtc(LastRun), Ixrito.Persistence.StoredTime.ToUtc(Updated), Ixrito.Persistence.StoredTime.ToUtc(Committed));

    /// <summary>
    /// The summary is built first, then the cells are mapped in stored order.
    /// </summary>
    public NotebookDocument ToDomain() => new(ToSummary(), [.. Cells.Select(c => c.ToDomain())]);
}

/// <summary>One cell within a saved notebook.</summary>
[BsonIgnoreExtraElements]
public sealed class NotebookCellDocument
{
    public bool IsMarkdown { get; set; }
    public string Source { get; set; } = "";
    public string? ConnectionOverride { get; set; }
    /// <summary>
    /// A stored cell that lacks this field reads as 60 seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 60;
    public bool Cache { get; set; }

    public NotebookCellSeed ToDomain() => new(IsMarkdown, Source, ConnectionOverride, TimeoutSeconds, Cache);

    public static NotebookCellDocument From(NotebookCellSeed c) =>
        new() { IsMarkdown = c.IsMarkdown, Source = c.Source, ConnectionOverride = c.ConnectionOverride, TimeoutSeconds = c.TimeoutSeconds, Cache = c.Cache };
}
