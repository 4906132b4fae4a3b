using Ixrito.Drayage.Application;

using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// A podded chassis or reefer, held as a BSON document.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class EquipmentDocument
{
    /// <summary>
    /// From fills this from the unit's Num, so the unit number is the document key and a second
    /// insert with the same number is rejected.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = "";

    [BsonElement("kind")]
    public string Kind { get; set; } = "";

    [BsonElement("pool")]
    public string Pool { get; set; } = "";

    [BsonElement("status")]
    public string Status { get; set; } = "Idle";

    /// <summary>
    /// A null day is left out of the document rather than written as null. The other day fields
    /// below follow the same rule.
    /// </summary>
    [BsonElement("onHireSince"), BsonIgnoreIfNull]
    public string? OnHireSince { get; set; }

    [BsonElement("rate")]
    public decimal Rate { get; set; }

    [BsonElement("lastInspection"), BsonIgnoreIfNull]
    public string? LastInspection { get; set; }

    [BsonElement("lastKnown")]
    public string LastKnown { get; set; } = "";

    [BsonElement("inShopSince"), BsonIgnoreIfNull]
    public string? InShopSince { get; set; }

    /// <summary>
    /// Unlike the day fields, a null ChangedAt is written as an explicit null.
    /// </summary>
    [BsonElement("changedAt")]
    public DateTime? ChangedAt { get; set; }

    [BsonElement("returnBy"), BsonIgnoreIfNull]
    public string? ReturnBy { get; set; }

    /// <summary>
    /// Rehydrate an <see cref="EquipmentUnit"/>. A status this build does not know is
    /// taken as <see cref="Application.EquipmentStatus.Idle"/>.
    /// </summary>
    public EquipmentUnit ToDomain() => new(Id, Kind, Pool,
        Enum.TryParse<EquipmentStatus>(Status, out var status) ? status : EquipmentStatus.Idle,
        ContainerDocument.Day(OnHireSince),
        Rate,
        ContainerDocument.Day(LastInspection),
        LastKnown,
        ContainerDocument.Day(InShopSince),
        ChangedAt.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(ChangedAt.Value, DateTimeKind.Utc)) : null,
        ContainerDocument.Day(ReturnBy));

    public static EquipmentDocument From(EquipmentUnit u) => new()
    {
        Id = u.Num,
        Kind = u.Kind,
        Pool = u.Pool,
        Status = u.Status.ToString(),
        OnHireSince = ContainerDocument.Day(u.OnHireSince),
        Rate = u.Rate,
        LastInspection = ContainerDocument.Day(u.LastInspection),
        LastKnown = u.LastKnown,
        InShopSince = ContainerDocument.Day(u.InShopSince),
        ChangedAt = u.ChangedAt?.UtcDateTime,
        ReturnBy = ContainerDocument.Day(u.ReturnBy),
    };

}
