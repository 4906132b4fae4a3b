/*
 * Declares a System.Text.Json source-generated serializer context, so the JSON code for every
 * listed type is generated at build time instead of being discovered by reflection at runtime.
 * Each JsonSerializable attribute registers one root type, and the generator also emits metadata
 * for the types reachable through that type's properties. Callers pass the generated type info,
 * for example DrayageRelayJson.Default.Rate, to JsonSerializer methods. One options attribute sets
 * camel-case property names for the whole context, so a property PostalCode is written and read as
 * "postalCode". Attribute order does not matter.
 */
using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

// A type can be used as a top-level value only if it is registered here, so single objects and
// IReadOnlyList<T> lists are registered separately, along with plain string, bool, int and double
// values. If a type that callers serialize directly is left off this list, no type info is
// generated for it, and the lookup fails at compile time or at runtime. The class must stay
// partial because the generator adds its members to this class.
[JsonSerializable(typeof(ServiceAreaRule)), JsonSerializable(typeof(IReadOnlyList<ServiceAreaRule>)), JsonSerializable(typeof(IReadOnlyList<ServiceAreaCity>)), JsonSerializable(typeof(IReadOnlyList<ServiceAreaCounty>)), JsonSerializable(typeof(IReadOnlyList<ServiceAreaMarket>))]
[JsonSerializable(typeof(Rate)), JsonSerializable(typeof(IReadOnlyList<Rate>))]
[JsonSerializable(typeof(Zone)), JsonSerializable(typeof(IReadOnlyList<Zone>))]
[JsonSerializable(typeof(ZoneMembership)), JsonSerializable(typeof(IReadOnlyList<ZoneMembership>))]
[JsonSerializable(typeof(LocodeEntry))]
[JsonSerializable(typeof(LocodePage))]
[JsonSerializable(typeof(LocodeQuery))]
[JsonSerializable(typeof(IReadOnlyList<CityLocation>)), JsonSerializable(typeof(CityPostalCode)), JsonSerializable(typeof(IReadOnlyList<CityPostalCode>)), JsonSerializable(typeof(IReadOnlyList<IsoCountry>)), JsonSerializable(typeof(IReadOnlyDictionary<string, CityLocation>))]
[JsonSerializable(typeof(IReadOnlyList<PostalCity>))]
[JsonSerializable(typeof(global::Ixrito.Application.GeoBounds))]
[JsonSerializable(typeof(IReadOnlyList<HazmatRoute>)), JsonSerializable(typeof(IReadOnlyList<LocodeEntry>))]
[JsonSerializable(typeof(IReadOnlyList<RailCrossing>))]
[JsonSerializable(typeof(IReadOnlyList<LowBridge>))]
[JsonSerializable(typeof(IReadOnlyList<TruckParking>))]
[JsonSerializable(typeof(IReadOnlyList<WeighStation>))]
[JsonSerializable(typeof(IReadOnlyList<TruckNetworkSegment>))]
[JsonSerializable(typeof(IReadOnlyCollection<string>))]
[JsonSerializable(typeof(string)), JsonSerializable(typeof(IReadOnlyList<string>))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(double))]

[JsonSerializable(typeof(Place))]
[JsonSerializable(typeof(IReadOnlyList<Place>))]
[JsonSerializable(typeof(Trip))]
[JsonSerializable(typeof(IReadOnlyList<Trip>))]
[JsonSerializable(typeof(Appointment))]
[JsonSerializable(typeof(IReadOnlyList<Appointment>))]
[JsonSerializable(typeof(CatalogueTerminalPage))]
[JsonSerializable(typeof(IReadOnlyList<CatalogueTerminal>))]
[JsonSerializable(typeof(Yard))]
[JsonSerializable(typeof(IReadOnlyList<Yard>))]
[JsonSerializable(typeof(Terminal))]
[JsonSerializable(typeof(IReadOnlyList<Terminal>))]
[JsonSerializable(typeof(LineTerminal))]
[JsonSerializable(typeof(IReadOnlyList<LineTerminal>))]
[JsonSerializable(typeof(YardPosition))]
[JsonSerializable(typeof(IReadOnlyList<YardPosition>))]
[JsonSerializable(typeof(EquipmentUnit))]
[JsonSerializable(typeof(IReadOnlyList<EquipmentUnit>))]
[JsonSerializable(typeof(DrayageDriver))]
[JsonSerializable(typeof(IReadOnlyList<DrayageDriver>))]

[JsonSerializable(typeof(ShippingLine))]
[JsonSerializable(typeof(Lane))]
[JsonSerializable(typeof(Order))]
[JsonSerializable(typeof(Quote))]
[JsonSerializable(typeof(QuoteContainer))]
[JsonSerializable(typeof(Booking))]
[JsonSerializable(typeof(BookingContainer))]
[JsonSerializable(typeof(Container))]
[JsonSerializable(typeof(IReadOnlyList<ShippingLine>))]
[JsonSerializable(typeof(IReadOnlyList<Lane>))]
[JsonSerializable(typeof(IReadOnlyList<Order>))]
[JsonSerializable(typeof(IReadOnlyList<Quote>))]
[JsonSerializable(typeof(IReadOnlyList<QuoteContainer>))]
[JsonSerializable(typeof(IReadOnlyList<Booking>))]
[JsonSerializable(typeof(IReadOnlyList<BookingContainer>))]
[JsonSerializable(typeof(IReadOnlyList<Container>))]
[JsonSerializable(typeof(ChargeOwnerKind))]
[JsonSerializable(typeof(Charge))]
[JsonSerializable(typeof(IReadOnlyList<Charge>))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DateOnly))]
[JsonSerializable(typeof(Tariff))]
[JsonSerializable(typeof(IReadOnlyList<Tariff>))]
public sealed partial class DrayageRelayJson : JsonSerializerContext
{
}
