using System.Globalization;

using Ixrito.Drayage.Application;

using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>The Mongo persistence document for a container. The container number is the id. Dates are stored as
/// calendar-day strings; the instant is the persisted change time.</summary>
[BsonIgnoreExtraElements]
public sealed class ContainerDocument
{
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("size")] public string Size { get; set; } = "";
    [BsonElement("sslOrganizationId")] public string SteamshipLineOrganizationId { get; set; } = "";
    [BsonElement("mbl")] public string Mbl { get; set; } = "";
    [BsonElement("customerOrganizationId")] public string CustomerOrganizationId { get; set; } = "";
    [BsonElement("terminalId")] public string TerminalId { get; set; } = "";
    [BsonElement("chassis")] public string Chassis { get; set; } = "";
    [BsonElement("genset")] public string Genset { get; set; } = "";
    [BsonElement("status")] public string Status { get; set; } = "Available";
    [BsonElement("lfd"), BsonIgnoreIfNull] public string? LastFreeDay { get; set; }
    [BsonElement("perDiem")] public decimal PerDiem { get; set; }
    [BsonElement("priorStatus"), BsonIgnoreIfNull] public string? PriorStatus { get; set; }
    [BsonElement("changedAt")] public DateTime? ChangedAt { get; set; }
    [BsonElement("outGatedOn"), BsonIgnoreIfNull] public string? OutGatedOn { get; set; }
    [BsonElement("returnBy"), BsonIgnoreIfNull] public string? ReturnBy { get; set; }

    /// <summary>
    /// A null day becomes null, which BsonIgnoreIfNull then leaves out of the stored document.
    /// </summary>
    internal static string? Day(DateOnly? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parsing is exact: any text not in the four-digit-year, month, day form yields null instead
    /// of throwing.
    /// </summary>
    internal static DateOnly? Day(string? s) =>
        s is not null && DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    public Container ToDomain()
    {
        // SpecifyKind labels the stored change time as UTC, so the offset is zero rather than
        // local; a null or unknown PriorStatus fails TryParse and becomes null.
        return new Container(
            Id, Size, SteamshipLineOrganizationId, Mbl, CustomerOrganizationId, TerminalId,
            Day(LastFreeDay), PerDiem, Chassis, Genset, Enum.TryParse<ContainerStatus>(Status, out var st) ? st : ContainerStatus.Available,
            ChangedAt is { } c ? new DateTimeOffset(DateTime.SpecifyKind(c, DateTimeKind.Utc)) : null,
            Enum.TryParse<ContainerStatus>(PriorStatus, out var p) ? p : null,
            Day(OutGatedOn), Day(ReturnBy));
    }

    /// <summary>
    /// The whole document a save writes, stamped with the save time as its change time.
    /// </summary>
    public static ContainerDocument AsReplacement(Container c, DateTime savedAt)
    {
        var document = From(c);
        // The container's own ChangedAt, copied by From, is always replaced here by the save time.
        document.ChangedAt = savedAt;
        return document;
    }

    public static ContainerDocument From(Container c) => new()
    {
        Id = c.Num,
        Size = c.Size,
        SteamshipLineOrganizationId = c.SteamshipLineOrganizationId,
        Mbl = c.Mbl,
        CustomerOrganizationId = c.CustomerOrganizationId,
        TerminalId = c.TerminalId,
        LastFreeDay = Day(c.LastFreeDay),
        PerDiem = c.PerDiem,
        Chassis = c.Chassis,
        Genset = c.Genset,
        Status = c.Status.ToString(),
        ChangedAt = c.ChangedAt?.UtcDateTime,
        PriorStatus = c.PriorStatus?.ToString(),
        OutGatedOn = Day(c.OutGatedOn),
        ReturnBy = Day(c.ReturnBy),
    };
}
