namespace Ixrito.Drayage.Application;

/// <summary>
/// Drayage view of Driver.
/// Driver — license info against the company.
/// </summary>
/// <remarks>
/// Person facts (names, contact info) are resolved through the linked Organization;
/// this record carries the driver-specific data.
/// </remarks>
/// <param name="OrganizationId">The company the driver is a member of.</param>
/// <param name="First">First name.</param>
/// <param name="Last">Last name.</param>
/// <param name="Cdl">CDL number.</param>
/// <param name="Twic">TWIC card number.</param>
/// <param name="Endorsements">CDL endorsements as assigned. Empty means none.</param>
/// <param name="DomicileLocode">Home base locode.</param>
/// <param name="TripsPerDay">Loads the driver is willing to take on in a day.</param>
/// <param name="Subcontracted"><c>false</c> = on the company payroll. <c>true</c> = independent contractor.</param>
/// <param name="Settlement">How the driver is paid. Empty means no settlement record was entered.</param>
/// <param name="Insurer">Auto/cargo liability carrier.</param>
/// <param name="InsuranceExpiry">When the Insurer's certificate lapses.</param>
/// <param name="ContactId">The person behind this driver.</param>
/// <param name="ChangedAt">When the record was last changed.</param>
/// <param name="TradingName">The driver's own trading name; empty means the company's is used.</param>
/// <param name="OffDutyOn">When set, the driver takes no loads on that calendar day.</param>
public sealed record DrayageDriver(
    string OrganizationId,
    string First = "",
    string Last = "",
    string Cdl = "",
    string Twic = "",
    string Endorsements = "",
    string DomicileLocode = "",
    int? TripsPerDay = null,
    bool Subcontracted = false,
    string Settlement = "",
    string Insurer = "",
    DateOnly? InsuranceExpiry = null,
    string ContactId = "",
    DateTimeOffset? ChangedAt = null,
    string TradingName = "",
    DateOnly? OffDutyOn = null);
