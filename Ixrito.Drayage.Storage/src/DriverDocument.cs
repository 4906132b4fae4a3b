using System;
using System.Globalization;
using Ixrito.Drayage.Application;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>A driver document. Driver._id is the organization it hires for, so
/// an org has none or one driver, no second identifier.</summary>
[BsonIgnoreExtraElements]
public sealed class DriverDocument
{
    /// <summary>
    /// Stored as _id, this holds the domain OrganizationId, so two drivers for the same
    /// organization would share one key.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = "";

    /// <summary>
    /// The strings in BsonElement are the stored field names. Renaming a property is harmless, but
    /// changing a string leaves existing documents' values unread, because the extra elements are
    /// ignored and the property keeps its "" default.
    /// </summary>
    [BsonElement("first")] public string First { get; set; } = "";
    [BsonElement("last")] public string Last { get; set; } = "";
    [BsonElement("cdl")] public string Cdl { get; set; } = "";
    [BsonElement("twic")] public string Twic { get; set; } = "";
    [BsonElement("endorse")] public string Endorsements { get; set; } = "";
    [BsonElement("domicile")] public string DomicileLocode { get; set; } = "";

    /// <summary>Trips per day; omitted from the document when null.</summary>
    [BsonElement("cap")]
    [BsonIgnoreIfNull]
    public int? TripsPerDay { get; set; }

    /// <summary>
    /// If a document has no "sub" field, this non-nullable bool loads as false and is never null.
    /// </summary>
    [BsonElement("sub")] public bool Subcontracted { get; set; }
    [BsonElement("settle")] public string Settlement { get; set; } = "";
    [BsonElement("insurer")] public string Insurer { get; set; } = "";

    /// <summary>"yyyy-MM-dd"; omitted when not on file.</summary>
    [BsonElement("insuranceExpiry")]
    [BsonIgnoreIfNull]
    public string? InsuranceExpiry { get; set; }

    /// <summary>
    /// ContactId defaults to "" rather than null, so a document without "contactId" maps to an
    /// empty string in the domain.
    /// </summary>
    [BsonElement("contactId")] public string ContactId { get; set; } = "";
    /// <summary>The correction stamp; omitted when unset.</summary>
    [BsonElement("changedAt")]
    [BsonIgnoreIfNull]
    public System.DateTimeOffset? ChangedAt { get; set; }

    /// <summary>Denormalized trading name for display.</summary>
    [BsonElement("name")] public string TradingName { get; set; } = "";
    /// <summary>"yyyy-MM-dd" day off; omitted when unset.</summary>
    [BsonElement("offDutyOn")]
    [BsonIgnoreIfNull]
    public string? OffDutyOn { get; set; }

    /// <summary>Document to domain.</summary>
    public DrayageDriver ToDomain() => new(
        OrganizationId: Id,
        First: First,
        Last: Last,
        Cdl: Cdl,
        Twic: Twic,
        Endorsements: Endorsements,
        DomicileLocode: DomicileLocode,
        TripsPerDay: TripsPerDay,
        Subcontracted: Subcontracted,
        Settlement: Settlement,
        Insurer: Insurer,
        InsuranceExpiry: InsuranceExpiry is null
            ? null
            : DateOnly.ParseExact(InsuranceExpiry, "yyyy-MM-dd", CultureInfo.InvariantCulture),
        ContactId: ContactId,
        ChangedAt: ChangedAt,
        TradingName: TradingName,
        OffDutyOn: OffDutyOn is null
            ? null
            : DateOnly.ParseExact(OffDutyOn, "yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>Domain to document.</summary>
    public static DriverDocument From(DrayageDriver d) => new()
    {
        Id = d.OrganizationId,
        First = d.First,
        Last = d.Last,
        Cdl = d.Cdl,
        Twic = d.Twic,
        Endorsements = d.Endorsements,
        DomicileLocode = d.DomicileLocode,
        TripsPerDay = d.TripsPerDay,
        Subcontracted = d.Subcontracted,
        Settlement = d.Settlement,
        Insurer = d.Insurer,
        InsuranceExpiry = d.InsuranceExpiry?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ContactId = d.ContactId,
        ChangedAt = d.ChangedAt,
        TradingName = d.TradingName,
        OffDutyOn = d.OffDutyOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    };
}
