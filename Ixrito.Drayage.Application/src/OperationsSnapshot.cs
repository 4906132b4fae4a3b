namespace Ixrito.Drayage.Application;

/// <summary>One trip on the board as Operations sees it.</summary>
public sealed record BoardTrip(
    string OrderRef,
    string Route,
    string Leg,
    string Container,
    string Window,
    bool Held);

/// <summary>
/// What Operations stands over: the day's counts and the unbilled totals
/// of the three documents. A count that could not be made stays null.
/// </summary>
public sealed record OperationsSnapshot(
    DateOnly Today,
    int? ContainerNumbersMissing,
    int? UnratedChargeLines,
    decimal? UnbilledOnQuotes,
    decimal? UnbilledOnBookings,
    decimal? UnbilledOnOrders,
    int? OrdersOnBoard = null,
    int? TripsWithoutDriver = null,
    IReadOnlyList<BoardTrip>? NeedingDriver = null,
    int? AtOrPastLastFreeDay = null,
    int? Held = null,
    int? ChassisOffHireDue = null)
{
    /// <summary>How many trips the board lists under its count.</summary>
    public const int TripsListed = 5;

    /// <summary>The no-trip-store reason.</summary>
    public const string TripsNotBuilt = "No trip store is composed, so there is no board to count.";

    /// <summary>The no-equipment-store reason.</summary>
    public const string EquipmentNotBuilt = "No equipment store is composed, so no chassis is counted.";

    /// <summary>The no-containers reason.</summary>
    public const string LastFreeDayNotBuilt = "No container store is composed, so no last free day is watched.";

    /// <summary>The largest unbilled total of the three documents: the
    /// scale every unbilled bar is drawn against, so the three read
    /// against one yardstick instead of each filling its own width.</summary>
    public decimal UnbilledScale =>
        Math.Max(UnbilledOnQuotes ?? 0m, Math.Max(UnbilledOnBookings ?? 0m, UnbilledOnOrders ?? 0m));
}
