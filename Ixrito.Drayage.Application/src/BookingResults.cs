
namespace Ixrito.Drayage.Application;

// --- Errors --------------------------------------------------------
//
// Named rather than anonymous: the surface is testable, and the message is the wording the operator sees.

/// <summary>
/// Thrown by <see cref="BookingService.SaveBooking"/> when the steamship's reference is already another booking's.
/// </summary>
public sealed class BookingRefTakenException : InvalidOperationException
{
    /// <summary>
    /// The constructor takes no arguments, so the message is fixed and every taken reference reads
    /// the same to the operator. No inner exception is ever attached. Because this derives from
    /// InvalidOperationException, a handler for that base type also catches it, so catch this one
    /// first wherever the two must be told apart.
    /// </summary>
    public BookingRefTakenException() : base("That reference is another booking's.")
    {
    }
}

/// <summary>
/// Thrown by <see cref="BookingService.SaveBooking"/> when the chosen quote is already another booking's.
/// </summary>
public sealed class QuoteAlreadyBookedException : InvalidOperationException
{
    /// <summary>
    /// This also derives from InvalidOperationException, so a catch of that base type swallows it
    /// too. Order any catch of this before the base type, and before BookingRefTakenException if
    /// both are handled, since each carries its own fixed wording.
    /// </summary>
    public QuoteAlreadyBookedException() : base("That quote is already booked.")
    {
    }
}

/// <summary>
/// What a save settled: the stored booking, plus what was refused, when part of the request was refused.
/// </summary>
/// <param name="Booking">The booking, or <see langword="null"/> when nothing was stored.</param>
/// <param name="Refusal">What was refused, or <see langword="null"/> when nothing was refused.</param>
public sealed record BookingSaved(Booking? Booking, string? Refusal = null)
{
    /// <summary>Whether something was stored at all.</summary>
    public bool Stored => Booking is not null;
}

/// <summary>
/// One booking as the list shows it: the agreement, who it is with, and where it stands — how many charges it carries, and of
/// what weight — plus <see cref="OpenOrders"/>, how many of its containers are on a live drayage move.
/// </summary>
/// <param name="Booking">The booking itself.</param>
/// <param name="Customer">The party the booking is with — a summary, not the whole record.</param>
/// <param name="SteamshipLine">The carrier the steamship reference belongs to — likewise a summary.</param>
/// <param name="Lane">Where the booking's containers collect and where they are taken.</param>
/// <param name="ContainerLines">How many planned-container lines the booking carries.</param>
/// <param name="Numbered">How many of those lines carry a container number (the rest are not-numbered-yet slots).</param>
/// <param name="ChargeCount">How many charges the booking carries, in any status.</param>
/// <param name="PendingCount">How many charges await approval.</param>
/// <param name="InvoicedCount">How many charges are already on an issued invoice — but not how many invoices, since one invoice can carry several lines.</param>
/// <param name="Value">The sum of every charge, whatever its status.</param>
/// <param name="NotYetInvoiced">The sum of the charges not yet on an issued invoice.</param>
/// <param name="SharesCustRef">Whether two of the booking's charges carry the same customer reference — the list flags these
/// rather than hiding them.</param>
/// <param name="OpenOrders">How many of the booking's containers are on a live drayage move; zero unless given.</param>
public sealed record BookingRow(
    Booking Booking,
    OrganizationSummary Customer,
    OrganizationSummary SteamshipLine,
    Lane Lane,
    int ContainerLines,
    int Numbered,
    int ChargeCount,
    int PendingCount,
    int InvoicedCount,
    decimal Value,
    decimal NotYetInvoiced,
    bool SharesCustRef,
    int OpenOrders = 0);
