using Ixrito.Drayage.Application;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>A terminal operator record. <c>Dual</c> is an explicit toggle (null = unknown).</summary>
[BsonIgnoreExtraElements]
public sealed class TerminalDocument
{
    [BsonId]
    public string Id { get; set; } = "";

    [BsonElement("name")]
    public string Name { get; set; } = "";

    /// <summary>The facility's operator org.</summary>
    [BsonElement("operatorOrganizationId")]
    public string OperatorOrganizationId { get; set; } = "";

    [BsonElement("firms")]
    public string Firms { get; set; } = "";

    /// <summary>
    /// If a stored document has no kind element, this initialiser keeps the value Marine.
    /// </summary>
    [BsonElement("kind")]
    public string Kind { get; set; } = nameof(TerminalKind.Marine);

    [BsonElement("port")]
    public string Port { get; set; } = "";

    [BsonElement("gate")]
    public string Gate { get; set; } = "";

    [BsonElement("appt")]
    public string Appointment { get; set; } = "";

    [BsonElement("pool")]
    public string Pool { get; set; } = "";

    /// <summary>
    /// Null, true and false are stored as three distinct values, so null is never read back as
    /// false.
    /// </summary>
    [BsonElement("dual")]
    public bool? Dual { get; set; }

    [BsonElement("gateContactId")]
    public string GateContactId { get; set; } = "";

    [BsonElement("timeZone")]
    public string TimeZone { get; set; } = "";

    [BsonElement("catalogueId")]
    public string CatalogueId { get; set; } = "";

    [BsonElement("smdg")]
    public string Smdg { get; set; } = "";

    [BsonElement("address")]
    public string Address { get; set; } = "";

    /// <summary>
    /// Latitude and longitude stay null when unknown rather than falling back to zero.
    /// </summary>
    [BsonElement("lat")]
    public double? Latitude { get; set; }

    [BsonElement("lng")]
    public double? Longitude { get; set; }

    /// <summary>
    /// If the stored kind fails to parse as a TerminalKind name, such as an empty string or an
    /// unrecognised word, the terminal is read as Marine instead of throwing an error.
    /// </summary>
    public Terminal ToDomain() => new(
        Id: Id,
        Name: Name,
        OperatorOrganizationId: OperatorOrganizationId,
        Firms: Firms,
        Kind: Enum.TryParse<TerminalKind>(Kind, out var kind) ? kind : TerminalKind.Marine,
        PortLocode: Port,
        Gate: Gate,
        AppointmentSystem: Appointment,
        ChassisPool: Pool,
        DualTransactions: Dual,
        GateContactId: GateContactId,
        TimeZone: TimeZone,
        CatalogueId: CatalogueId,
        Smdg: Smdg,
        Address: Address,
        Latitude: Latitude,
        Longitude: Longitude);

    public static TerminalDocument From(Terminal terminal) => new()
    {
        Id = terminal.Id,
        Name = terminal.Name,
        OperatorOrganizationId = terminal.OperatorOrganizationId,
        Firms = terminal.Firms,
        Kind = terminal.Kind.ToString(),
        Port = terminal.PortLocode,
        Gate = terminal.Gate,
        Appointment = terminal.AppointmentSystem,
        Pool = terminal.ChassisPool,
        Dual = terminal.DualTransactions,
        GateContactId = terminal.GateContactId,
        TimeZone = terminal.TimeZone,
        CatalogueId = terminal.CatalogueId,
        Smdg = terminal.Smdg,
        Address = terminal.Address,
        Latitude = terminal.Latitude,
        Longitude = terminal.Longitude,
    };
}
