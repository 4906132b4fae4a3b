/*
 * Immutable postal address whose parts all default to empty strings when omitted.
 */
namespace Ixrito.Drayage.Application;

public sealed record OrganizationAddress(string Line1 = "", string Line2 = "", string City = "",
    string State = "", string PostalCode = "", string Country = "");
