#pragma warning disable CS8019
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Ixrito.Application;
using Ixrito.Application.Relay;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrito.Drayage.Application;

#region IZoneStore

/// <summary>Relay server dispatcher: routes inbound envelopes onto the local <see cref="IZoneStore"/>.</summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class ZoneStoreRelayDispatcher : IRelayDispatcher
{
    /// <summary>The module facet this dispatcher serves.</summary>
    public string Module => "drayage";

    /// <summary>The served port.</summary>
    public string Port => "IZoneStore";

    private static readonly JsonTypeInfo<IReadOnlyList<Zone>> __T0 = RelayJsonTypes.Require<IReadOnlyList<Zone>>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<string> __T1 = RelayJsonTypes.Require<string>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<Zone> __T2 = RelayJsonTypes.Require<Zone>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<bool> __T3 = RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<IReadOnlyList<ZoneMembership>> __T4 = RelayJsonTypes.Require<IReadOnlyList<ZoneMembership>>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<ZoneMembership> __T5 = RelayJsonTypes.Require<ZoneMembership>(DrayageRelayJson.Default);
    private static readonly JsonTypeInfo<DateOnly> __T6 = RelayJsonTypes.Require<DateOnly>(DrayageRelayJson.Default);

    private static readonly string[] __methods = { "ListAsync", "GetAsync", "SaveAsync", "DeleteAsync", "NextReferenceAsync", "MembershipsAsync", "AddMembershipAsync", "CloseMembershipAsync" };

    /// <summary>The methods this dispatcher serves.</summary>
    public IReadOnlyCollection<string> Methods => __methods;

    /// <summary>True when the method is a streamed method.</summary>
    public bool IsStream(string method) => false;

    private static IZoneStore Resolve(IServiceProvider services) =>
        (IZoneStore?)services.GetService(typeof(IZoneStore))
        ?? throw new InvalidOperationException("IZoneStore is not composed on this server.");

    /// <summary>Invoke a unary method with decoded arguments; the result serialized (null for void).</summary>
    public async Task<JsonElement?> InvokeAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "ListAsync": { var r = await Resolve(services).ListAsync(ct).ConfigureAwait(false); return JsonSerializer.SerializeToElement(r, __T0); }
            case "GetAsync": { var a0 = RelayArgs.Read<string>(args, "id", __T1)!; var r = await Resolve(services).GetAsync(a0!, ct).ConfigureAwait(false); return JsonSerializer.SerializeToElement(r, __T2); }
            case "SaveAsync": { var a0 = RelayArgs.Read<Zone>(args, "zone", __T2)!; var a1 = RelayArgs.Read<bool>(args, "create", __T3); await Resolve(services).SaveAsync(a0!, a1, ct).ConfigureAwait(false); return null; }
            case "DeleteAsync": { var a0 = RelayArgs.Read<string>(args, "id", __T1)!; await Resolve(services).DeleteAsync(a0!, ct).ConfigureAwait(false); return null; }
            case "NextReferenceAsync": { var r = await Resolve(services).NextReferenceAsync(ct).ConfigureAwait(false); return JsonSerializer.SerializeToElement(r, __T1); }
            case "MembershipsAsync": { var r = await Resolve(services).MembershipsAsync(ct).ConfigureAwait(false); return JsonSerializer.SerializeToElement(r, __T4); }
            case "AddMembershipAsync": { var a0 = RelayArgs.Read<ZoneMembership>(args, "membership", __T5)!; await Resolve(services).AddMembershipAsync(a0!, ct).ConfigureAwait(false); return null; }
            case "CloseMembershipAsync": { var a0 = RelayArgs.Read<string>(args, "zoneId", __T1)!; var a1 = RelayArgs.Read<string>(args, "postalCode", __T1)!; var a2 = RelayArgs.Read<DateOnly>(args, "on", __T6); await Resolve(services).CloseMembershipAsync(a0!, a1!, a2, ct).ConfigureAwait(false); return null; }
            default: throw new InvalidOperationException($"IZoneStore has no relayed method {method}.");
        }
    }

    /// <summary>Invoke a stream method, yielding item envelope payloads.</summary>
    public IAsyncEnumerable<JsonElement> StreamAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct)
        => throw new InvalidOperationException($"IZoneStore has no relayed stream {method}.");

    /// <summary>Host-defined fault mapping; null uses the default mapping.</summary>
    public RelayFault? Describe(Exception exception) => null;
}
#endregion IZoneStore

[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public static class DrayageRelayRegistration
{
    public static IServiceCollection AddRelayedDrayagePorts(this IServiceCollection services, RelayClient relay)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(relay);
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IAppointmentStore), new global::Ixrito.Drayage.Application.AppointmentStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IBookingContainerStore), new global::Ixrito.Drayage.Application.BookingContainerStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IBookingStore), new global::Ixrito.Drayage.Application.BookingStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IChargeStore), new global::Ixrito.Drayage.Application.ChargeStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ICityLocations), new global::Ixrito.Drayage.Application.CityLocationsRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IContainerStore), new global::Ixrito.Drayage.Application.ContainerStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ICountryDirectory), new global::Ixrito.Drayage.Application.CountryDirectoryRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IDriverStore), new global::Ixrito.Drayage.Application.DriverStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IEquipmentStore), new global::Ixrito.Drayage.Application.EquipmentStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IHazmatRouteLayer), new global::Ixrito.Drayage.Application.HazmatRouteLayerRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ILaneStore), new global::Ixrito.Drayage.Application.LaneStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ILineTerminalStore), new global::Ixrito.Drayage.Application.LineTerminalStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ILocodeDirectory), new global::Ixrito.Drayage.Application.LocodeDirectoryRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ILowBridgeLayer), new global::Ixrito.Drayage.Application.LowBridgeLayerRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IOrderStore), new global::Ixrito.Drayage.Application.OrderStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IPlaceStore), new global::Ixrito.Drayage.Application.PlaceStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IPostalCodeDirectory), new global::Ixrito.Drayage.Application.PostalCodeDirectoryRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IQuoteContainerStore), new global::Ixrito.Drayage.Application.QuoteContainerStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IQuoteStore), new global::Ixrito.Drayage.Application.QuoteStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IRailCrossingLayer), new global::Ixrito.Drayage.Application.RailCrossingLayerRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IRateStore), new global::Ixrito.Drayage.Application.RateStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IServiceAreaCities), new global::Ixrito.Drayage.Application.ServiceAreaCitiesRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IServiceAreaRuleStore), new global::Ixrito.Drayage.Application.ServiceAreaRuleStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IShippingLineStore), new global::Ixrito.Drayage.Application.ShippingLineStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ITariffStore), new global::Ixrito.Drayage.Application.TariffStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ITerminalCatalogue), new global::Ixrito.Drayage.Application.TerminalCatalogueRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ITerminalStore), new global::Ixrito.Drayage.Application.TerminalStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ITripStore), new global::Ixrito.Drayage.Application.TripStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ITruckNetworkLayer), new global::Ixrito.Drayage.Application.TruckNetworkLayerRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.ITruckParkingLayer), new global::Ixrito.Drayage.Application.TruckParkingLayerRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IWeighStationLayer), new global::Ixrito.Drayage.Application.WeighStationLayerRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IYardPositionStore), new global::Ixrito.Drayage.Application.YardPositionStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IYardStore), new global::Ixrito.Drayage.Application.YardStoreRelayClient(relay)));
        services.Add(new ServiceDescriptor(typeof(global::Ixrito.Drayage.Application.IZoneStore), new global::Ixrito.Drayage.Application.ZoneStoreRelayClient(relay)));
        return services;
    }
    public static IServiceCollection AddDrayageRelayDispatchers(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.AppointmentStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.BookingContainerStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.BookingStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.ChargeStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.CityLocationsRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.ContainerStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.CountryDirectoryRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.DriverStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.EquipmentStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.HazmatRouteLayerRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.LaneStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.LineTerminalStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.LocodeDirectoryRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.LowBridgeLayerRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.OrderStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.PlaceStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.PostalCodeDirectoryRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.QuoteContainerStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.QuoteStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.RailCrossingLayerRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.RateStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.ServiceAreaCitiesRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.ServiceAreaRuleStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.ShippingLineStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.TariffStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.TerminalCatalogueRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.TerminalStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.TripStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.TruckNetworkLayerRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.TruckParkingLayerRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.WeighStationLayerRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.YardPositionStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.YardStoreRelayDispatcher()));
        services.Add(new ServiceDescriptor(typeof(IRelayDispatcher), new global::Ixrito.Drayage.Application.ZoneStoreRelayDispatcher()));
        return services;
    }
}
