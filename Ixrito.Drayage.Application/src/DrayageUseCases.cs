using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>
/// DI-friendly holder for all the drayage use-cases, one bundle for the
/// bounded context. Every group is optional (<c>Xxx? = null</c>) so a host
/// can wire only the surface it needs.
/// </summary>
public sealed record DrayageUseCases(
    PlaceService? Places = null,
    TerminalService? Terminals = null,
    ShippingLineService? ShippingLines = null,
    LaneService? Lanes = null,
    QuoteService? Quotes = null,
    BookingService? Bookings = null,
    PartyViewService? Parties = null,
    OperationsService? Operations = null,
    BillingService? Billing = null,
    OrderService? Orders = null,
    ContainerService? Containers = null,
    EquipmentService? Equipment = null,
    ZoneService? Zones = null,
    DriverService? Drivers = null,
    DispatchService? Dispatch = null,
    AppointmentService? Appointments = null,
    YardService? Yard = null,
    StatusLineService? StatusLine = null,
    RateService? Rates = null,
    TripService? Trips = null,
    TariffService? Tariffs = null,
    ChargeRating? Rating = null,
    CityService? Cities = null,
    MapService? Map = null,
    ServiceAreaService? ServiceArea = null)
{
    /// <summary>
    /// All-null holder.
    /// </summary>
    public static DrayageUseCases None { get; } = new();
}
