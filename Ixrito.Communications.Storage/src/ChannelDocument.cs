/*
 * Maps a channel between its domain Channel and the MongoDB document stored for it, copying each
 * field one to one; stored fields with no matching property are skipped on read.
 */
namespace Ixrito.Communications.Storage;

using Ixrito.Communications.Application.Channels;

using MongoDB.Bson.Serialization.Attributes;

[BsonIgnoreExtraElements]
public sealed class ChannelDocument
{
    [BsonId]
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Transport { get; set; } = "";

    public bool Enabled { get; set; }

    public string? PausedReason { get; set; }

    public double AcceptedPerMinute { get; set; }

    public List<double> Throughput { get; set; } = [];

    public Channel ToDomain() => new(this.Id, this.Name, this.Transport, this.Enabled)
    {
        PausedReason = this.PausedReason,
        AcceptedPerMinute = this.AcceptedPerMinute,
        Throughput = this.Throughput
    };

    /// <summary>
    /// From builds a fresh list from the channel's throughput with the spread, so later changes to
    /// the domain list do not reach this document.
    /// </summary>
    public static ChannelDocument From(Channel c) => new()
    {
        Id = c.Id,
        Name = c.Name,
        Transport = c.Transport,
        Enabled = c.Enabled,
        PausedReason = c.PausedReason,
        AcceptedPerMinute = c.AcceptedPerMinute,
        Throughput = [.. c.Throughput]
    };
}
