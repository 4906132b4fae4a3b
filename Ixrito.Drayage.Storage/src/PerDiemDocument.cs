/*
 * Maps a demurrage or detention schedule between its domain form and BSON: a count of free days
 * plus a list of rate tiers, each with a size group, a day range and a daily rate. From turns a
 * null schedule into a null document.
 */
using Ixrito.Drayage.Application;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>A demurrage / detention schedule: free days plus per-size-group rate tiers.</summary>
public sealed class PerDiemDocument
{
    [BsonElement("tiers")]
    public List<PerDiemTierDocument> Tiers { get; set; } = new();

    [BsonElement("freeDays")]
    public int FreeDays { get; set; }

    public PerDiemSchedule ToDomain() =>
        new(FreeDays, [.. Tiers.Select(t => new PerDiemTier(t.SizeGroup, t.FromDay, t.ToDay, t.DailyRate))]);

    public static PerDiemDocument? From(PerDiemSchedule? schedule) => schedule is null ? null : new()
    {
        FreeDays = schedule.FreeDays,
        Tiers = [.. schedule.Tiers.Select(t => new PerDiemTierDocument { SizeGroup = t.SizeGroup, FromDay = t.FromDay, ToDay = t.ToDay, DailyRate = t.DailyRate })],
    };
}

public sealed class PerDiemTierDocument
{
    [BsonElement("sizeGroup")]
    public string SizeGroup { get; set; } = "";

    [BsonElement("fromDay")]
    public int FromDay { get; set; }

    /// <summary>
    /// A null ToDay is left out of the stored document instead of being written as null.
    /// </summary>
    [BsonElement("toDay")]
    [BsonIgnoreIfNull]
    public int? ToDay { get; set; }

    /// <summary>
    /// Decimal128 stores the rate as an exact decimal instead of a binary double.
    /// </summary>
    [BsonElement("dailyRate")]
    [BsonRepresentation(BsonType.Decimal128)]
    public decimal DailyRate { get; set; }
}
