/*
 * Immutable records pairing a contact's summary details with the organizations that contact acts
 * for.
 */
using System.Collections.Generic;

namespace Ixrito.Drayage.Application;

public sealed record ContactSummary(string Id, string Name, string? Email, string? Phone, bool IsArchived);

public sealed record ContactAffiliation(string OrganizationId, string OrganizationName,
    string Role, bool IsPrimary);

/// <summary>
/// ActsFor may hold several affiliations, each naming an organization, a role and a primary flag.
/// </summary>
public sealed record ContactRecord(ContactSummary Contact, IReadOnlyList<ContactAffiliation> ActsFor);
