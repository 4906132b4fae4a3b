namespace Ixrito.Drayage.Application;

/// <summary>
/// One glance over the depot: how many things are waiting for someone to decide,
/// how much movement there is to be done, what is due back, and what is not yet built.
/// These are worklists - each one drills into the page that clears it.
/// </summary>
public sealed record OperationsSnapshot(
    DateOnly Today,
    /// Containers on open bookings with no number yet - the one book-time input still owed.
    int? UnnumberedContainers,
    /// Charges drafted with no rate behind them - open the pricing screen, never invent a number.
    int? ChargesToRate,
    decimal? QuoteChargesNet, decimal? BookingChargesNet, decimal? OrderChargesNet,
    int? OrdersOnBoard, int? NeedingDriver, IReadOnlyList<BoardTrip>? NextMoves,
    int? ContainersAtOrPastLfd, int? HeldContainers, int? EquipmentOffHireDue);

/// One trip that is running, has no driver, or is standing in the dock. The page drills
/// in from the ref, so this is a summary, not an editor.
public sealed record BoardTrip(string OrderRef, string Route, string Step, string Driver, TripWindow Window, bool OnDock);
