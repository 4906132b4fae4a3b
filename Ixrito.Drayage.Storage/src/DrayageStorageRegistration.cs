/*
 * Wires the drayage module's storage into a dependency-injection container. AddDrayageStorage
 * validates its arguments, settles on a DatabaseSelection, then registers every interface through
 * TryAdd calls, so an interface registered earlier keeps its existing registration. Each store is
 * a singleton built by a factory that captures the connection string, so no store constructor runs
 * until its interface is first resolved. The two tile stores get the reference master database
 * name, the reference directories get no database name here, and the command stores and boot pass
 * get the module's selected name. All road-layer interfaces resolve to one MongoRoadLayers
 * instance built on IGeometryTiles.
 */
using System.Collections.Generic;
using Ixrito.Application;
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Drayage.Storage;

/// <summary>Registers the drayage module's MongoDB-backed catalogues.
/// Map tiles come from <see cref="DocumentDatabaseName.ResolveReferenceMaster"/>; the command
/// catalogues come from the drayage module's own database.</summary>
public static class DrayageStorageRegistration
{
    /// <summary>The module name used to select the module's database.</summary>
    public const string Module = "drayage";

    /// <summary>Reference collections.</summary>
    public static readonly IReadOnlyList<string> ReferenceCollections =
    [
        "geography_unlocode",
        "geography_unlocode_country",
        "geography_smdg_terminal",
        "geography_city_postal",
        "geography_city",
    ];

    /// <summary>Map collections.</summary>
    public static readonly IReadOnlyList<string> MapCollections =
    [
        "geography_tiger_county", "geography_tiger_zcta",
        "geography_tiger_county_simplified", "geography_tiger_zcta_simplified",
        "geography_tiger_state", "geography_tiger_state_simplified",
        "geography_fema_structure",
        "geography_tiger_road_primary", "geography_tiger_road_secondary", "geography_tiger_road_local",
        "geography_tiger_area_water",
        .. RoadCollections.All,
        .. MapService.TileCollections,
    ];

    /// <summary>Registers the catalogue interfaces against the configured connection string and
    /// database. Add only — never replaces existing registrations — and is idempotent.</summary>
    public static IServiceCollection AddDrayageStorage(this IServiceCollection services,
        string connectionString, string? database = null)
    {
        // Guards run first so a bad call fails before any registration is added to the collection.
        ArgumentNullException.ThrowIfNull(services);
        // A null, empty or whitespace connection string throws here, so no factory below can
        // capture an unusable string.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // An explicit database name wins; otherwise the module's default selection.
        var selection = database is { Length: > 0 }
            ? new DatabaseSelection(Module, database, DatabaseNameSource.ConnectionStringOrDefault)
            : DatabaseSelection.For(Module);
        // An empty database argument counts as absent and falls to DatabaseSelection.For(Module);
        // the selection's Name is captured by the command-store factories and the boot pass below.
        services.AddDatabaseSelection(selection);

        // These reference directories receive only the connection string; no database name is
        // passed from here.
        services.TryAddSingleton<ILocodeDirectory>(_ => new MongoLocodeDirectory(connectionString));
        services.TryAddSingleton<ICountryDirectory>(_ => new MongoCountryDirectory(connectionString));
        services.TryAddSingleton<ITerminalCatalogue>(_ => new MongoTerminalCatalogue(connectionString));
        services.TryAddSingleton<IPostalCodeDirectory>(_ => new MongoPostalCodeDirectory(connectionString));
        services.TryAddSingleton<ICityLocations>(_ => new MongoCityLocations(connectionString));
        services.TryAddSingleton<IServiceAreaCities>(_ => new MongoServiceAreaCities(connectionString));
        // The reference master name is resolved inside the factory, so it is read when the
        // singleton is first built, not at registration.
        services.TryAddSingleton<IGeometryTiles>(_ =>
            new MongoGeometryTiles(connectionString, DocumentDatabaseName.ResolveReferenceMaster(),
                MapService.KeyedZooms));
        services.TryAddSingleton<IMapTiles>(_ =>
            new MongoMapTiles(connectionString, DocumentDatabaseName.ResolveReferenceMaster()));

        // One road-network store backs all the road layers.
        services.TryAddSingleton(sp => new MongoRoadLayers(sp.GetRequiredService<IGeometryTiles>()));
        // MongoRoadLayers is registered under its concrete type, which these six factories look
        // up, so resolving any of the layer interfaces yields the same shared instance.
        services.TryAddSingleton<ILowBridgeLayer>(sp => sp.GetRequiredService<MongoRoadLayers>());
        services.TryAddSingleton<IHazmatRouteLayer>(sp => sp.GetRequiredService<MongoRoadLayers>());
        services.TryAddSingleton<ITruckNetworkLayer>(sp => sp.GetRequiredService<MongoRoadLayers>());
        services.TryAddSingleton<IRailCrossingLayer>(sp => sp.GetRequiredService<MongoRoadLayers>());
        services.TryAddSingleton<ITruckParkingLayer>(sp => sp.GetRequiredService<MongoRoadLayers>());
        services.TryAddSingleton<IWeighStationLayer>(sp => sp.GetRequiredService<MongoRoadLayers>());

        // Command catalogues — live in this module's database.
        services.TryAddSingleton<IPlaceStore>(_ => new MongoPlaceStore(connectionString, selection.Name));
        // As with the store above, each command store is given selection.Name, so an explicit
        // database argument moves all of them to that database together.
        services.TryAddSingleton<ITerminalStore>(_ => new MongoTerminalStore(connectionString, selection.Name));
        services.TryAddSingleton<IShippingLineStore>(_ => new MongoShippingLineStore(connectionString, selection.Name));
        services.TryAddSingleton<ILineTerminalStore>(_ => new MongoLineTerminalStore(connectionString, selection.Name));
        services.TryAddSingleton<ILaneStore>(_ => new MongoLaneStore(connectionString, selection.Name));
        services.TryAddSingleton<IRateStore>(_ => new MongoRateStore(connectionString, selection.Name));
        services.TryAddSingleton<ITariffStore>(_ => new MongoTariffStore(connectionString, selection.Name));
        services.TryAddSingleton<IQuoteStore>(_ => new MongoQuoteStore(connectionString, selection.Name));
        services.TryAddSingleton<IQuoteContainerStore>(_ => new MongoQuoteContainerStore(connectionString, selection.Name));
        services.TryAddSingleton<IChargeStore>(_ => new MongoChargeStore(connectionString, selection.Name));
        services.TryAddSingleton<IBookingStore>(_ => new MongoBookingStore(connectionString, selection.Name));
        services.TryAddSingleton<IBookingContainerStore>(_ => new MongoBookingContainerStore(connectionString, selection.Name));
        services.TryAddSingleton<IOrderStore>(_ => new MongoOrderStore(connectionString, selection.Name));
        services.TryAddSingleton<ITripStore>(_ => new MongoTripStore(connectionString, selection.Name));
        services.TryAddSingleton<IContainerStore>(_ => new MongoContainerStore(connectionString, selection.Name));
        services.TryAddSingleton<IEquipmentStore>(_ => new MongoEquipmentStore(connectionString, selection.Name));
        services.TryAddSingleton<IZoneStore>(_ => new MongoZoneStore(connectionString, selection.Name));
        services.TryAddSingleton<IServiceAreaRuleStore>(_ => new MongoServiceAreaRuleStore(connectionString, selection.Name));
        services.TryAddSingleton<IDriverStore>(_ => new MongoDriverStore(connectionString, selection.Name));
        services.TryAddSingleton<IAppointmentStore>(_ => new MongoAppointmentStore(connectionString, selection.Name));
        services.TryAddSingleton<IYardStore>(_ => new MongoYardStore(connectionString, selection.Name));
        services.TryAddSingleton<IYardPositionStore>(_ => new MongoYardPositionStore(connectionString, selection.Name));

        // The module's boot pass.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IModuleBoot, DrayageBoot>(_ =>
            new DrayageBoot(connectionString, selection.Name)));
        // Returns the same collection for chaining. Because of the TryAdd calls, a second call
        // with a different connection string leaves the first call's store registrations in place;
        // for example, a store resolved after calls with A and then B still uses A.
        return services;
    }
}
