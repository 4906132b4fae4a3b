namespace Ixrito.Communications.Storage;

using Ixrito.Communications.Application.Messages;
using Ixrito.Persistence;

using MongoDB.Bson.Serialization.Attributes;

[BsonIgnoreExtraElements]
public sealed class SuppressionDocument
{
    /// <summary>
    /// The address is the key, so one address holds at most one suppression and a later one
    /// replaces it.
    /// </summary>
    [BsonId]
    public string Address { get; set; } = "";

    public string Reason { get; set; } = "";

    public DateTime At { get; set; }

    public string SourceMessageId { get; set; } = "";

    public Suppression ToDomain() => new(this.Address, this.Reason, StoredTime.ToUtc(this.At),
        this.SourceMessageId);

    public static SuppressionDocument From(Suppression s) => new()
    {
        Address = s.Address,
        Reason = s.Reason,
        At = StoredTime.Store(s.At),
        SourceMessageId = s.SourceMessageId
    };
}
