using Ixrito.Application;
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>The relay module facet for the drayage module.</summary>
public static class DrayageRelay
{
    /// <summary>The module facet name.</summary>
    public const string Module = "drayage";
}

/// <summary>Read-write access to the terminal appointments.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IAppointmentStore
{
    /// <summary>Lists every appointment.</summary>
    Task<IReadOnlyList<Appointment>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves one appointment. <paramref name="create"/> inserts; otherwise updates the stored appointment.
    /// </summary>
    Task SaveAsync(Appointment appointment, bool create, CancellationToken ct = default);

    /// <summary>Deletes one appointment.</summary>
    Task DeleteAsync(string appointmentRef, CancellationToken ct = default);

    /// <summary>Mints the next appointment reference.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);
}

/// <summary>Read-write access to the booking registry.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IBookingStore
{
    /// <summary>Loads one booking by its reference; <c>null</c> when no such reference exists.</summary>
    Task<Booking?> GetAsync(string reference, CancellationToken ct = default);

    /// <summary>Lists every booking.</summary>
    Task<IReadOnlyList<Booking>> ListAsync(CancellationToken ct = default);

    /// <summary>The booking registered from the given quote, or <c>null</c> when that quote has not been booked.</summary>
    Task<Booking?> ByQuoteAsync(string quoteRef, CancellationToken ct = default);

    /// <summary>
    /// Saves one booking. <paramref name="create"/> inserts; otherwise updates the stored booking.
    /// </summary>
    Task SaveAsync(Booking booking, bool create, CancellationToken ct = default);

    /// <summary>Deletes a booking.</summary>
    Task DeleteAsync(string reference, CancellationToken ct = default);

    /// <summary>Mints the next booking reference.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);
}

/// <summary>Read-write access to the containers booked on a booking.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IBookingContainerStore
{
    /// <summary>Lists every booking container.</summary>
    Task<IReadOnlyList<BookingContainer>> ListAsync(CancellationToken ct = default);

    /// <summary>Saves one booking container.</summary>
    Task SaveAsync(BookingContainer container, CancellationToken ct = default);

    /// <summary>Deletes every container booked under one booking reference.</summary>
    Task DeleteForBookingAsync(string reference, CancellationToken ct = default);
}

/// <summary>
/// Read-write access to the drayage charges. One store serves all three owner kinds; a charge is
/// filed against the owner named by a (<see cref="ChargeOwnerKind"/>, ownerRef) pair.
/// </summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IChargeStore
{
    /// <summary>Lists every charge filed against the given owner kind, across all owners of that kind.</summary>
    Task<IReadOnlyList<Charge>> ListAsync(ChargeOwnerKind kind, CancellationToken ct = default);

    /// <summary>Lists every charge filed against one owner.</summary>
    Task<IReadOnlyList<Charge>> ForOwnerAsync(ChargeOwnerKind kind, string ownerRef, CancellationToken ct = default);

    /// <summary>Saves one charge.</summary>
    Task SaveAsync(Charge charge, CancellationToken ct = default);

    /// <summary>Deletes every charge filed against one owner.</summary>
    Task DeleteForOwnerAsync(ChargeOwnerKind kind, string ownerRef, CancellationToken ct = default);

    /// <summary>Lists the charges moved from the named quote.</summary>
    Task<IReadOnlyList<Charge>> MovedFromAsync(string quoteRef, CancellationToken ct = default);

    /// <summary>Deletes one charge by id.</summary>
    Task DeleteAsync(string id, CancellationToken ct = default);
}
