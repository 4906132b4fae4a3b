/*
 * Maps a stored snippet from the snippets collection to a NotebookSnippet built from group, label
 * and body only, so the Id stays in storage and is not passed on.
 */
using Ixrito.DataFactory.Application.Notebooks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.DataFactory.Storage;

/// <summary>A notebook snippet in the <c>snippets</c> collection.</summary>
[BsonIgnoreExtraElements]
public sealed class SnippetDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string Group { get; set; } = "";
    public string Label { get; set; } = "";
    public string Body { get; set; } = "";

    public NotebookSnippet ToDomain() => new(Group, Label, Body);
}
