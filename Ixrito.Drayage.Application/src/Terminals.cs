using System.Text.Json;
using System.Text.Json.Serialization;


namespace Ixrito.Drayage.Application;

/// <summary>
/// A facility where containers are handed over: its operator, port, gate,
/// appointment system and chassis pool, with where it stands.
/// </summary>
public sealed record Terminal(
    string Id,
    string Name,
    string OperatorOrganizationId,
    string Firms = "",
    TerminalKind Kind = TerminalKind.Marine,
    string PortLocode = "",
    string Gate = "",
    string AppointmentSystem = "",
    string ChassisPool = "",
    bool? DualTransactions = null,
    string GateContactId = "",
    string TimeZone = "",
    string CatalogueId = "",
    string Smdg = "",
    string Address = "",
    double? Latitude = null,
    double? Longitude = null)
{
    /// <summary>
    /// Any non-empty CatalogueId counts, whatever its content. The default empty string makes this
    /// false.
    /// </summary>
    public bool FromCatalogue => CatalogueId.Length > 0;
}

/// <summary>The outcome of saving a terminal: the stored terminal, or the refusal.</summary>
public sealed record TerminalSaved(Terminal Terminal, string? Refusal = null)
{
    /// <summary>
    /// Stored depends only on Terminal being non-null and never looks at Refusal, so a result that
    /// carries both a terminal and a refusal still reads as stored. When Terminal is null, Refusal
    /// is where the reason has to be found.
    /// </summary>
    public bool Stored => Terminal is not null;
}

/// <summary>The operator and the port, each resolved to its own summary.</summary>
public sealed record TerminalRow(
    Terminal Terminal,
    OrganizationSummary Operator,
    Place Port,
    IReadOnlyList<string> AlsoOperates,
    ContactSummary? GateContact = null,
    IReadOnlyList<string>? LinesCalling = null,
    IReadOnlyList<LineCall>? Calls = null)
{
    /// <summary>Which lines call here and at what times; empty when none are known.</summary>
    public IReadOnlyList<LineCall> LineCalls => Calls ?? Array.Empty<LineCall>();

    /// <summary>
    /// Line names only — where a reader wants to know WHO calls, not the
    /// pattern.
    /// </summary>
    public IReadOnlyList<string> Lines => LinesCalling ?? Array.Empty<string>();
}

/// <summary>
/// One line's call at a terminal: the services it runs, where its empties
/// go, and the free time it grants.
/// </summary>
public sealed record LineCall(string Line, string Services, string Empties, string FreeTime);
