/*
 * Converts a Yard to and from a MongoDB document, with its block sizes embedded as a list of
 * sub-documents rather than kept in a separate collection.
 */
using Ixrito.Drayage.Application;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>One yard, flattened: blocks as an embedded sub-document list.</summary>
[BsonIgnoreExtraElements]
public sealed class YardDocument
{
    [BsonId] public string Id { get; set; } = "";

    [BsonElement("name")]         public string           Name         { get; set; } = "";
    [BsonElement("placeLocode")]  public string           PlaceLocode  { get; set; } = "";
    [BsonElement("blocks")]       public List<YardBlockDocument> Blocks { get; set; } = [];
    [BsonElement("changedAt")]    [BsonIgnoreIfNull] public DateTime?   ChangedAt    { get; set; }

    // ---- ⇄ domain ------------------------------------------------------------

    public Yard ToDomain()
    {
        // A block name that does not parse reads back as block A, keeping its stored position
        // count.
        IReadOnlyList<YardBlockSize> blockSizes = [.. Blocks.Select(b =>
            new YardBlockSize(Enum.TryParse<YardBlock>(b.Block, out var bk) ? bk : YardBlock.A, b.Positions))];

        // The driver hands back a DateTime; marking it Utc gives an offset of zero, matching the
        // UtcDateTime that From stores.
        return new Yard(
            Id, Name, PlaceLocode, blockSizes,
            ChangedAt is { } c ? new DateTimeOffset(DateTime.SpecifyKind(c, DateTimeKind.Utc)) : null);
    }

    public static YardDocument From(Yard y) => new()
    {
        Id           = y.Id,
        Name         = y.Name,
        PlaceLocode  = y.PlaceLocode,
        Blocks       = y.Blocks.Select(b => new YardBlockDocument { Block = b.Block.ToString(), Positions = b.Positions }).ToList(),
        ChangedAt    = y.ChangedAt?.UtcDateTime,
    };
}

[BsonIgnoreExtraElements]
public sealed class YardBlockDocument
{
    /// <summary>
    /// Holds the block enum's name; a sub-document without this element reads as "A".
    /// </summary>
    [BsonElement("block")]     public string Block { get; set; } = "A";
    [BsonElement("positions")] public int    Positions { get; set; }
}
