namespace Ixrito.Accounting.Application.Parties;

/// <summary>The single address kept per party; there is no separate billing or shipping address.
/// <para>Flat string fields (rather than a nested record) keep the mapping simple. Latitude and
/// Longitude are kept as plain strings; they are not validated here.</para></summary>
/// <param name="Line1">First address line.</param>
/// <param name="Line2">Second address line.</param>
/// <param name="City">City.</param>
/// <param name="State">State or region.</param>
/// <param name="PostalCode"/>
/// <param name="Country">Country.</param>
/// <param name="Latitude">Latitude as text.</param>
/// <param name="Longitude"/>
/// <param name="Notes">Free-text note for the address.</param>
public sealed record Address(
    string Line1 = "",
    string Line2 = "",
    string City = "",
    string State = "",
    string PostalCode = "",
    string Country = "",
    string Latitude = "",
    string Longitude = "",
    string Notes = "");
