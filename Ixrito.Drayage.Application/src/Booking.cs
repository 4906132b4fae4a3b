/*
 * An immutable booking record that carries customer, steamship line, vessel and invoicing details,
 * with optional fields defaulting to null, empty strings, booked status and per-order invoicing.
 */
using System.Collections.Generic;

namespace Ixrito.Drayage.Application;

public sealed record Booking(
    string Ref,
    string CustomerRef,
    string CustomerOrganizationId,
    string? LaneCode = null,
    InvoiceWhen InvoiceWhen = InvoiceWhen.OnEachOrderCompleted,
    string? FromQuoteRef = null,
    string SteamshipLineOrganizationId = "",
    string Vessel = "",
    string Mbl = "",
    System.DateOnly? Eta = null,
    BookingStatus Status = BookingStatus.Booked,
    System.DateTimeOffset? ChangedAt = null,
    IReadOnlyList<RecordParty>? Parties = null)
{
    /// <summary>
    /// Gives callers a non-null party list: a null Parties value yields an empty array, so loops
    /// need no null check.
    /// </summary>
    public IReadOnlyList<RecordParty> PartyList => Parties ?? System.Array.Empty<RecordParty>();
}
