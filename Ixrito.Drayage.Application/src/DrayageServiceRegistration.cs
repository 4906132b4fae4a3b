/*
 * Registers the drayage application services as singletons in a Microsoft dependency-injection
 * collection. Each service is built by a factory that reads its stores and directories from the
 * provider when it is first resolved. Fallback implementations are registered for the
 * organization, registrar, charge-code, contact, site and invoice ports, so services that require
 * those ports can still be built. The final DrayageUseCases factory checks which stores the host
 * registered and passes null for any service whose required stores are missing. Three helper
 * predicates group the store sets that orders, dispatch and quotes depend on.
 */
using Ixrito.Application;
using Ixrito.Drayage.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Drayage.Application;

/// <summary>Registers the drayage core services with the DI container.</summary>
public static class DrayageServiceRegistration
{
    /// <summary>
    /// Every registration uses TryAdd, so a service type that is already registered on the
    /// collection keeps its existing registration and the factory here is skipped for it. Each
    /// factory runs at most once per root provider, when that singleton is first resolved.
    /// </summary>
    public static IServiceCollection AddDrayageServices(this IServiceCollection services)
    {
        // A null collection fails here with ArgumentNullException rather than inside the first
        // TryAdd call.
        ArgumentNullException.ThrowIfNull(services);

        // Registered before the PR 2 ports, but resolution is lazy and container-order independent.
        services.TryAddSingleton(sp => new PlaceService(
            sp.GetRequiredService<IPlaceStore>(),
            sp.GetService<ILocodeDirectory>(),
            sp.GetService<ICountryDirectory>()));
        // TerminalService requires the terminal store and the organization directory. The
        // directory is covered by the NoOrganizationDirectory fallback below, so in practice the
        // terminal store alone decides whether this factory can succeed.
        services.TryAddSingleton(sp => new TerminalService(
            sp.GetRequiredService<ITerminalStore>(),
            sp.GetRequiredService<IOrganizationDirectory>(),
            sp.GetService<IPlaceStore>(),
            sp.GetService<IContactDirectory>(),
            sp.GetService<ILineTerminalStore>(),
            sp.GetService<ITerminalCatalogue>(),
            sp.GetService<ILocodeDirectory>()));
        // ShippingLineService requires four ports. Two of them, the organization directory and
        // registrar, have fallbacks, so it builds only when both the shipping-line and
        // line-terminal stores exist, which is the same pair the use-case factory tests.
        services.TryAddSingleton(sp => new ShippingLineService(
            sp.GetRequiredService<IShippingLineStore>(),
            sp.GetRequiredService<ILineTerminalStore>(),
            sp.GetRequiredService<IOrganizationDirectory>(),
            sp.GetRequiredService<IOrganizationRegistrar>(),
            sp.GetService<IContactDirectory>(),
            sp.GetService<ITerminalStore>()));

        // PR 2 ports: organizations, contacts, lookup directories, invoice raising.
        services.TryAddSingleton<IOrganizationDirectory, NoOrganizationDirectory>();
        services.TryAddSingleton<IOrganizationRegistrar, NoOrganizationRegistrar>();
        // With this fallback in place, GetService for the charge-code directory returns an
        // instance, so the charge-code condition in the ChargeRating check at the end passes.
        services.TryAddSingleton<IChargeCodeDirectory, NoChargeCodeDirectory>();
        // This contact fallback, together with the organization one, lets PartyViewService resolve
        // on a host that has neither port, because PartyViewService requires both.
        services.TryAddSingleton<IContactDirectory, NoContactDirectory>();
        services.TryAddSingleton<ISiteDirectory, NoSiteDirectory>();
        // BillingService requires an invoice raiser. With this fallback it depends only on the
        // charge store, which is the single condition the use-case factory tests before resolving
        // it.
        services.TryAddSingleton<IInvoiceRaiser, NoInvoiceRaiser>();

        // The read-only party view.
        services.TryAddSingleton(sp => new PartyViewService(
            sp.GetRequiredService<IOrganizationDirectory>(),
            sp.GetRequiredService<IContactDirectory>(),
            sp.GetService<IShippingLineStore>(),
            sp.GetService<ILineTerminalStore>(),
            sp.GetService<ITerminalStore>(),
            sp.GetService<IQuoteStore>(),
            sp.GetService<IBookingStore>(),
            sp.GetService<IDriverStore>()));

        // Import operations — bookings, specifications, charges.
        services.TryAddSingleton(sp => new OperationsService(
            sp.GetService<IBookingStore>(),
            sp.GetService<IBookingContainerStore>(),
            sp.GetService<IChargeStore>(),
            sp.GetService<TimeProvider>(),
            OrdersComposed(sp) ? sp.GetRequiredService<OrderService>() : null,
            sp.GetService<IContainerStore>(),
            sp.GetService<IEquipmentStore>()));

        // Import financial close — receivables on the existing charge/invoice-draft ledger.
        services.TryAddSingleton(sp => new BillingService(
            sp.GetRequiredService<IChargeStore>(),
            sp.GetRequiredService<IInvoiceRaiser>(),
            sp.GetService<IQuoteStore>(),
            sp.GetService<IBookingStore>(),
            sp.GetService<IChargeCodeDirectory>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IOrderStore>(),
            sp.GetService<IOrganizationDirectory>()));

        // Import order movements and mutation audit.
        services.TryAddSingleton(sp => new OrderService(
            sp.GetRequiredService<IOrderStore>(),
            sp.GetRequiredService<IBookingStore>(),
            sp.GetRequiredService<IBookingContainerStore>(),
            sp.GetRequiredService<IChargeStore>(),
            sp.GetRequiredService<IOrganizationDirectory>(),
            sp.GetService<ILaneStore>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IChargeCodeDirectory>(),
            sp.GetService<IContactDirectory>(),
            sp.GetService<ITripStore>(),
            sp.GetService<ITerminalStore>(),
            sp.GetService<IPlaceStore>(),
            sp.GetService<IContainerStore>(),
            sp.GetService<IDriverStore>(),
            sp.GetService<IYardStore>(),
            sp.GetService<ILineTerminalStore>()));

        // Container lifecycle register and yard/body stock.
        services.TryAddSingleton(sp => new ContainerService(
            sp.GetRequiredService<IContainerStore>(),
            sp.GetRequiredService<IOrganizationDirectory>(),
            sp.GetService<ITerminalStore>(),
            sp.GetService<IOrderStore>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IShippingLineStore>(),
            sp.GetService<IEquipmentStore>(),
            sp.GetService<IBookingContainerStore>(),
            sp.GetService<ILineTerminalStore>()));
        // EquipmentService requires only the equipment store. The container store and time
        // provider are optional and arrive as null when they are not registered.
        services.TryAddSingleton(sp => new EquipmentService(
            sp.GetRequiredService<IEquipmentStore>(),
            sp.GetService<IContainerStore>(),
            sp.GetService<TimeProvider>()));

        // Pricing, tariffs, and structured availability.
        services.TryAddSingleton(sp => new ZoneService(
            sp.GetRequiredService<IZoneStore>(),
            sp.GetService<ILaneStore>(),
            sp.GetService<TimeProvider>()));
        // ServiceAreaService takes every dependency through GetService, so it can be built on any
        // host. Both CityService constructions rely on this, because they resolve it
        // unconditionally.
        services.TryAddSingleton(sp => new ServiceAreaService(
            sp.GetService<IServiceAreaRuleStore>(),
            sp.GetService<IServiceAreaCities>(),
            sp.GetService<IPlaceStore>(),
            sp.GetService<ILocodeDirectory>(),
            sp.GetService<ITerminalStore>(),
            sp.GetService<ICityLocations>(),
            sp.GetService<TimeProvider>()));
        // DriverService requires the driver store and the organization directory. Since the
        // directory has a fallback, the use-case factory checks only the driver store.
        services.TryAddSingleton(sp => new DriverService(
            sp.GetRequiredService<IDriverStore>(),
            sp.GetRequiredService<IOrganizationDirectory>(),
            sp.GetService<ITripStore>(),
            sp.GetService<IPlaceStore>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IOrganizationRegistrar>(),
            sp.GetService<IContactDirectory>()));
        // DispatchService requires OrderService, the trip store and DriverService.
        // DispatchComposed mirrors these requirements: the order stores for OrderService, the trip
        // store, and the driver store for DriverService.
        services.TryAddSingleton(sp => new DispatchService(
            sp.GetRequiredService<OrderService>(),
            sp.GetRequiredService<ITripStore>(),
            sp.GetRequiredService<DriverService>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IContainerStore>(),
            sp.GetService<IYardStore>(),
            sp.GetService<IYardPositionStore>()));
        // TripService requires the order store, OrderService and the trip store. For that reason
        // the use-case factory combines OrdersComposed with a trip-store check before resolving
        // it.
        services.TryAddSingleton(sp => new TripService(
            sp.GetRequiredService<IOrderStore>(),
            sp.GetRequiredService<OrderService>(),
            sp.GetRequiredService<ITripStore>(),
            sp.GetService<ITerminalStore>(),
            sp.GetService<IPlaceStore>(),
            sp.GetService<IYardStore>(),
            sp.GetService<ISiteDirectory>(),
            sp.GetService<IDriverStore>(),
            sp.GetService<IOrganizationDirectory>()));
        // A single shared instance is handed to both YardService and the StatusLineService built
        // in the use-case factory, so both work against the same object.
        services.TryAddSingleton<YardSelection>();
        services.TryAddSingleton(sp => new YardService(
            sp.GetRequiredService<IYardStore>(),
            sp.GetRequiredService<IYardPositionStore>(),
            sp.GetRequiredService<IContainerStore>(),
            sp.GetService<ILineTerminalStore>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IPlaceStore>(),
            sp.GetRequiredService<YardSelection>()));
        // Like OperationsService, AppointmentService receives OrderService only when
        // OrdersComposed holds. It therefore stays constructible when the order stores are absent
        // and sees null instead.
        services.TryAddSingleton(sp => new AppointmentService(
            sp.GetRequiredService<IAppointmentStore>(),
            sp.GetRequiredService<IContainerStore>(),
            sp.GetRequiredService<ITerminalStore>(),
            sp.GetService<IOrganizationDirectory>(),
            sp.GetService<TimeProvider>(),
            OrdersComposed(sp) ? sp.GetRequiredService<OrderService>() : null,
            sp.GetService<ITripStore>()));
        services.TryAddSingleton(sp => new LaneService(
            sp.GetRequiredService<ILaneStore>(),
            sp.GetRequiredService<ITerminalStore>(),
            sp.GetService<IPlaceStore>()));
        // RateService and TariffService both require the rate and tariff stores, and the use-case
        // factory tests that pair for each. TariffService obtains RateService through GetService,
        // which builds it under the same two stores.
        services.TryAddSingleton(sp => new RateService(
            sp.GetRequiredService<IRateStore>(),
            sp.GetRequiredService<ITariffStore>(),
            sp.GetService<ITerminalStore>(),
            sp.GetService<IZoneStore>(),
            sp.GetService<IPlaceStore>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IChargeCodeDirectory>(),
            sp.GetService<IOrganizationDirectory>()));
        services.TryAddSingleton(sp => new TariffService(
            sp.GetRequiredService<ITariffStore>(),
            sp.GetRequiredService<IRateStore>(),
            sp.GetService<IOrganizationDirectory>(),
            sp.GetService<IPlaceStore>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<RateService>()));
        services.TryAddSingleton(sp => new RateResolver(
            sp.GetRequiredService<IRateStore>(),
            sp.GetRequiredService<ITariffStore>(),
            sp.GetService<IZoneStore>()));
        // ChargeRating requires RateResolver, which needs the rate and tariff stores, plus the
        // charge, quote and lane stores and the charge-code directory. These six are exactly the
        // conditions chained before it is resolved at the end.
        services.TryAddSingleton(sp => new ChargeRating(
            sp.GetRequiredService<RateResolver>(),
            sp.GetRequiredService<IChargeStore>(),
            sp.GetRequiredService<IQuoteStore>(),
            sp.GetRequiredService<ILaneStore>(),
            sp.GetRequiredService<IChargeCodeDirectory>(),
            sp.GetService<IQuoteContainerStore>(),
            sp.GetService<TimeProvider>()));
        services.TryAddSingleton(sp => new QuoteService(
            sp.GetRequiredService<IQuoteStore>(),
            sp.GetRequiredService<IQuoteContainerStore>(),
            sp.GetRequiredService<IChargeStore>(),
            sp.GetRequiredService<IOrganizationDirectory>(),
            sp.GetService<ILaneStore>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IChargeCodeDirectory>(),
            sp.GetService<IContactDirectory>()));
        // BookingService requires the booking, booking-container, charge, quote and
        // quote-container stores and the organization directory. The use-case factory therefore
        // joins QuotesStored with separate booking and booking-container checks.
        services.TryAddSingleton(sp => new BookingService(
            sp.GetRequiredService<IBookingStore>(),
            sp.GetRequiredService<IBookingContainerStore>(),
            sp.GetRequiredService<IChargeStore>(),
            sp.GetRequiredService<IQuoteStore>(),
            sp.GetRequiredService<IQuoteContainerStore>(),
            sp.GetRequiredService<IOrganizationDirectory>(),
            sp.GetService<ILaneStore>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IShippingLineStore>(),
            sp.GetService<IChargeCodeDirectory>(),
            sp.GetService<IContactDirectory>(),
            sp.GetService<IOrderStore>(),
            null));
        // Optional map adapters and layers.
        services.TryAddSingleton(sp => new MapService(
            sp.GetService<IPlaceStore>() is null ? null : sp.GetRequiredService<PlaceService>(),
            sp.GetService<ILocodeDirectory>(),
            sp.GetService<ITerminalStore>(),
            new CityService(
                sp.GetRequiredService<ServiceAreaService>(),
                sp.GetService<IPostalCodeDirectory>(),
                sp.GetService<IZoneStore>() is null ? null : sp.GetRequiredService<ZoneService>()),
            sp.GetService<ICityLocations>(),
            sp.GetService<IZoneStore>() is null ? null : sp.GetRequiredService<ZoneService>(),
            sp.GetService<Ixrito.Application.IGeometryTiles>(),
            sp.GetService<ILowBridgeLayer>(),
            sp.GetService<IHazmatRouteLayer>(),
            sp.GetService<ITruckNetworkLayer>(),
            sp.GetService<IRailCrossingLayer>(),
            sp.GetService<ITruckParkingLayer>(),
            sp.GetService<IWeighStationLayer>(),
            sp.GetService<IPostalCodeDirectory>(),
            sp.GetService<Ixrito.Application.IMapTiles>()));

        // Each argument is either a resolved service or null. A service is resolved only after
        // GetService confirms that every store it demands through GetRequiredService is
        // registered, so a missing store yields null instead of an InvalidOperationException.
        // Example: with order, booking and booking-container stores but no charge store,
        // OrdersComposed and QuotesStored are both false. In that case the order, trip, dispatch,
        // quote, booking and billing arguments are all null.
        services.TryAddSingleton(sp =>
        {
            // Dispatch is resolved once into a local because the same value feeds both
            // DrayageUseCases and the StatusLineService built below. It is null whenever
            // DispatchComposed fails, for example when every order store and the trip store are
            // present but no driver store is.
            var dispatch = DispatchComposed(sp) ? sp.GetRequiredService<DispatchService>() : null;
            // MapService is resolved when at least one of these is registered: the place store,
            // terminal store, geometry tiles, low-bridge layer or postal-code directory; the other
            // map layers alone do not trigger it. The CityService built here is a separate object
            // from the one inside MapService, though both wrap the same ServiceAreaService
            // singleton. ServiceAreaService is passed directly only when a rule store or a
            // service-area cities source exists.
            return new DrayageUseCases(
                sp.GetService<IPlaceStore>() is null ? null : sp.GetRequiredService<PlaceService>(),
                sp.GetService<ITerminalStore>() is null ? null : sp.GetRequiredService<TerminalService>(),
                sp.GetService<IShippingLineStore>() is null || sp.GetService<ILineTerminalStore>() is null
                    ? null
                    : sp.GetRequiredService<ShippingLineService>(),
                sp.GetService<ILaneStore>() is null || sp.GetService<ITerminalStore>() is null
                    ? null
                    : sp.GetRequiredService<LaneService>(),
                QuotesStored(sp) ? sp.GetRequiredService<QuoteService>() : null,
                QuotesStored(sp) && sp.GetService<IBookingStore>() is not null && sp.GetService<IBookingContainerStore>() is not null
                    ? sp.GetRequiredService<BookingService>()
                    : null,
                sp.GetRequiredService<PartyViewService>(),
                sp.GetRequiredService<OperationsService>(),
                sp.GetService<IChargeStore>() is null ? null : sp.GetRequiredService<BillingService>(),
                OrdersComposed(sp) ? sp.GetRequiredService<OrderService>() : null,
                sp.GetService<IContainerStore>() is null ? null : sp.GetRequiredService<ContainerService>(),
                sp.GetService<IEquipmentStore>() is null ? null : sp.GetRequiredService<EquipmentService>(),
                sp.GetService<IZoneStore>() is null ? null : sp.GetRequiredService<ZoneService>(),
                sp.GetService<IDriverStore>() is null ? null : sp.GetRequiredService<DriverService>(),
                dispatch,
                sp.GetService<IAppointmentStore>() is not null
                    && sp.GetService<IContainerStore>() is not null
                    && sp.GetService<ITerminalStore>() is not null
                    ? sp.GetRequiredService<AppointmentService>()
                    : null,
                sp.GetService<IYardStore>() is not null
                    && sp.GetService<IYardPositionStore>() is not null
                    && sp.GetService<IContainerStore>() is not null
                    ? sp.GetRequiredService<YardService>()
                    : null,
                new StatusLineService(
                    dispatch,
                    sp.GetService<IYardStore>(),
                    sp.GetRequiredService<YardSelection>(),
                    sp.GetService<IPostingLedger>()),
                sp.GetService<IRateStore>() is null || sp.GetService<ITariffStore>() is null
                    ? null
                    : sp.GetRequiredService<RateService>(),
                OrdersComposed(sp) && sp.GetService<ITripStore>() is not null
                    ? sp.GetRequiredService<TripService>()
                    : null,
                sp.GetService<IRateStore>() is null || sp.GetService<ITariffStore>() is null
                    ? null
                    : sp.GetRequiredService<TariffService>(),
                sp.GetService<IRateStore>() is not null
                    && sp.GetService<ITariffStore>() is not null
                    && sp.GetService<IChargeStore>() is not null
                    && sp.GetService<IQuoteStore>() is not null
                    && sp.GetService<ILaneStore>() is not null
                    && sp.GetService<IChargeCodeDirectory>() is not null
                    ? sp.GetRequiredService<ChargeRating>()
                    : null,
                new CityService(
                    sp.GetRequiredService<ServiceAreaService>(),
                    sp.GetService<IPostalCodeDirectory>(),
                    sp.GetService<IZoneStore>() is null ? null : sp.GetRequiredService<ZoneService>()),
                sp.GetService<IPlaceStore>() is null
                && sp.GetService<ITerminalStore>() is null
                && sp.GetService<Ixrito.Application.IGeometryTiles>() is null
                && sp.GetService<ILowBridgeLayer>() is null
                && sp.GetService<IPostalCodeDirectory>() is null
                    ? null
                    : sp.GetRequiredService<MapService>(),
                sp.GetService<IServiceAreaRuleStore>() is not null
                    || sp.GetService<IServiceAreaCities>() is not null
                    ? sp.GetRequiredService<ServiceAreaService>()
                    : null);
        });

        // The same collection is returned so that further registrations can be chained.
        return services;
    }

    /// <summary>
    /// Adds the trip and driver stores to the order stores. Those are the three requirements of
    /// DispatchService through OrderService, ITripStore and DriverService.
    /// </summary>
    private static bool DispatchComposed(IServiceProvider sp) =>
        OrdersComposed(sp) && sp.GetService<ITripStore>() is not null && sp.GetService<IDriverStore>() is not null;

    /// <summary>
    /// Lists exactly the stores OrderService requires; its remaining required port, the
    /// organization directory, is covered by a fallback. The same test also decides whether
    /// OperationsService and AppointmentService receive an OrderService or null.
    /// </summary>
    private static bool OrdersComposed(IServiceProvider sp) =>
        sp.GetService<IOrderStore>() is not null
        && sp.GetService<IBookingStore>() is not null
        && sp.GetService<IBookingContainerStore>() is not null
        && sp.GetService<IChargeStore>() is not null;

    /// <summary>
    /// Lists the stores QuoteService requires apart from the fallback-covered organization
    /// directory. The booking check in the use-case factory builds on this result.
    /// </summary>
    private static bool QuotesStored(IServiceProvider sp) =>
        sp.GetService<IQuoteStore>() is not null
        && sp.GetService<IQuoteContainerStore>() is not null
        && sp.GetService<IChargeStore>() is not null;
}
