/*
 * Source-generated System.Text.Json metadata for the drayage application's entities, scalar values
 * and read-only collections, so that they can be serialized and deserialized without runtime
 * reflection. The generator fills in the partial class below with one type-info property per
 * registered type. Callers pass either the context or one of those properties to JsonSerializer,
 * for example DrayageRelayJson.Default.Booking. A type reached only through another registered
 * type's properties is also covered, as CityLocation is through the dictionary value. Registering
 * a type by itself is what allows it to be the root of a call. This is why each list shape such as
 * IReadOnlyList<Booking> appears separately from Booking, and why scalars like bool and DateOnly
 * are listed for bare top-level values.
 */
using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

// The camelCase policy applies to every generated type here, so a property named OrderId is
// written as "orderId". No case-insensitive option is set, so property matching on read is
// case-sensitive and incoming JSON must use the same camelCase names. Generic registrations get
// generated property names that combine the generic and argument type names, so
// IReadOnlyList<Zone> surfaces as IReadOnlyListZone. GeoBounds is written with its full namespace
// because it lives outside this one. To serialize a new root type or collection shape through this
// context, add a JsonSerializable line for it. Without one, the context has no metadata for that
// type and the call fails.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]

[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]

[JsonSerializable(typeof(Appointment))]
[JsonSerializable(typeof(Booking))]
[JsonSerializable(typeof(BookingContainer))]
[JsonSerializable(typeof(CatalogueTerminalPage))]
[JsonSerializable(typeof(Charge))]
[JsonSerializable(typeof(ChargeOwnerKind))]
[JsonSerializable(typeof(CityPostalCode))]
[JsonSerializable(typeof(Container))]
[JsonSerializable(typeof(DrayageDriver))]
[JsonSerializable(typeof(EquipmentUnit))]
[JsonSerializable(typeof(Lane))]
[JsonSerializable(typeof(LineTerminal))]
[JsonSerializable(typeof(LocodeEntry))]
[JsonSerializable(typeof(LocodePage))]
[JsonSerializable(typeof(LocodeQuery))]
[JsonSerializable(typeof(Order))]
[JsonSerializable(typeof(Place))]
[JsonSerializable(typeof(Quote))]
[JsonSerializable(typeof(QuoteContainer))]
[JsonSerializable(typeof(Ixrito.Application.GeoBounds))]
[JsonSerializable(typeof(Rate))]
[JsonSerializable(typeof(ServiceAreaRule))]
[JsonSerializable(typeof(ShippingLine))]
[JsonSerializable(typeof(Tariff))]
[JsonSerializable(typeof(Terminal))]
[JsonSerializable(typeof(Trip))]
[JsonSerializable(typeof(Yard))]
[JsonSerializable(typeof(YardPosition))]
[JsonSerializable(typeof(Zone))]
[JsonSerializable(typeof(ZoneMembership))]

[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<string>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyDictionary<string, Ixrito.Drayage.Application.CityLocation>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Appointment>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Booking>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<BookingContainer>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<CatalogueTerminal>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Charge>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<CityLocation>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<CityPostalCode>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Container>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<DrayageDriver>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<EquipmentUnit>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<HazmatRoute>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<IsoCountry>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Lane>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<LineTerminal>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<LocodeEntry>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<LowBridge>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Order>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Place>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<PostalCity>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Quote>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<QuoteContainer>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<RailCrossing>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Rate>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<ServiceAreaCity>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<ServiceAreaCounty>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<ServiceAreaMarket>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<ServiceAreaRule>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<ShippingLine>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Tariff>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Terminal>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Trip>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<TruckNetworkSegment>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<TruckParking>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<WeighStation>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Yard>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<YardPosition>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Zone>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<ZoneMembership>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<string>))]
[JsonSerializable(typeof(System.DateOnly))]

public sealed partial class DrayageRelayJson : JsonSerializerContext;
