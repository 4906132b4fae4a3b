namespace Ixrito.Drayage.Application;

/// <summary>
/// One organization as the Organizations list shows it: the organization, the Drayage classes it fills, its
/// people, and its shipping line, terminal links, terminals and driver.
/// </summary>
/// <param name="Organization">The organization, as Accounting names it.</param>
/// <param name="Classes">The Drayage classes it fills: shipping line, terminal operator, driver.</param>
/// <param name="People">The people who act for it.</param>
/// <param name="Line">Its shipping line, when it is one.</param>
/// <param name="LineTerminals">How many terminals it is linked to as a line.</param>
/// <param name="Terminals">The terminals it operates, by name.</param>
/// <param name="Driver">Its driver, when it is one.</param>
public sealed record OrganizationRow(
    OrganizationSummary Organization,
    IReadOnlyList<string> Classes,
    IReadOnlyList<ContactRecord> People,
    ShippingLine? Line,
    int LineTerminals,
    IReadOnlyList<Terminal> Terminals,
    DrayageDriver? Driver);

/// <summary>
/// One person under one organization they act for, as the Contacts list shows it, with the records they are
/// named on.
/// </summary>
/// <param name="Contact">The person.</param>
/// <param name="At">The affiliation this row is for: the organization and the role held there.</param>
/// <param name="Organization">That organization, or null when the directory no longer has it.</param>
/// <param name="Nominations">The records the person is named on.</param>
public sealed record ContactRow(
    ContactSummary Contact,
    ContactAffiliation At,
    OrganizationSummary? Organization,
    IReadOnlyList<ContactNomination> Nominations);

/// <summary>A record a person is named on, and the role they are named in.</summary>
/// <param name="Record">The record, e.g. <c>Quote Q-000123</c>.</param>
/// <param name="Role">The party role, e.g. <c>consignee</c>.</param>
public sealed record ContactNomination(string Record, string Role);
