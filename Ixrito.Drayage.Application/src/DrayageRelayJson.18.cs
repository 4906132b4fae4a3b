// Reflection-free JSON for the drayage domain types.

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

// Supplies compile-time System.Text.Json metadata for the drayage domain types, primitives and
// read-only collections listed in the attributes, so that serializing them needs no runtime
// reflection. The class is partial because the source generator writes its other half, and callers
// reach it through the generated Default instance or its per-type JsonTypeInfo properties.
// Property names are written and read in camelCase, so a member named BookingId appears as
// bookingId. Types used by members of the listed types get metadata too. A type outside that graph
// has nothing generated here and must be added with another JsonSerializable attribute before this
// context can handle it.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(IReadOnlyCollection<string>))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, CityLocation>))]
[JsonSerializable(typeof(IReadOnlyList<string>))]
[JsonSerializable(typeof(DateOnly))]
[JsonSerializable(typeof(DrayageDriver))]
[JsonSerializable(typeof(LocodeQuery))]
[JsonSerializable(typeof(Lane))]
[JsonSerializable(typeof(IReadOnlyList<Appointment>))]
[JsonSerializable(typeof(IReadOnlyList<Booking>))]
[JsonSerializable(typeof(IReadOnlyList<BookingContainer>))]
[JsonSerializable(typeof(IReadOnlyList<CatalogueTerminal>))]
[JsonSerializable(typeof(IReadOnlyList<Charge>))]
[JsonSerializable(typeof(IReadOnlyList<CityLocation>))]
[JsonSerializable(typeof(IReadOnlyList<CityPostalCode>))]
[JsonSerializable(typeof(IReadOnlyList<Container>))]
[JsonSerializable(typeof(IReadOnlyList<DrayageDriver>))]
[JsonSerializable(typeof(IReadOnlyList<EquipmentUnit>))]
[JsonSerializable(typeof(IReadOnlyList<HazmatRoute>))]
[JsonSerializable(typeof(IReadOnlyList<IsoCountry>))]
[JsonSerializable(typeof(IReadOnlyList<Lane>))]
[JsonSerializable(typeof(IReadOnlyList<LineTerminal>))]
[JsonSerializable(typeof(IReadOnlyList<LocodeEntry>))]
[JsonSerializable(typeof(IReadOnlyList<LowBridge>))]
[JsonSerializable(typeof(IReadOnlyList<Order>))]
[JsonSerializable(typeof(IReadOnlyList<Place>))]
[JsonSerializable(typeof(IReadOnlyList<PostalCity>))]
[JsonSerializable(typeof(IReadOnlyList<Quote>))]
[JsonSerializable(typeof(IReadOnlyList<QuoteContainer>))]
[JsonSerializable(typeof(IReadOnlyList<RailCrossing>))]
[JsonSerializable(typeof(IReadOnlyList<Rate>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaCity>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaCounty>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaMarket>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaRule>))]
[JsonSerializable(typeof(IReadOnlyList<ShippingLine>))]
[JsonSerializable(typeof(IReadOnlyList<Tariff>))]
[JsonSerializable(typeof(IReadOnlyList<Terminal>))]
[JsonSerializable(typeof(IReadOnlyList<Trip>))]
[JsonSerializable(typeof(IReadOnlyList<TruckNetworkSegment>))]
[JsonSerializable(typeof(IReadOnlyList<TruckParking>))]
[JsonSerializable(typeof(IReadOnlyList<WeighStation>))]
[JsonSerializable(typeof(IReadOnlyList<Yard>))]
[JsonSerializable(typeof(IReadOnlyList<YardPosition>))]
[JsonSerializable(typeof(IReadOnlyList<Zone>))]
[JsonSerializable(typeof(IReadOnlyList<ZoneMembership>))]
[JsonSerializable(typeof(Appointment))]
[JsonSerializable(typeof(Booking))]
[JsonSerializable(typeof(BookingContainer))]
[JsonSerializable(typeof(CatalogueTerminalPage))]
[JsonSerializable(typeof(Charge))]
[JsonSerializable(typeof(ChargeOwnerKind))]
[JsonSerializable(typeof(CityPostalCode))]
[JsonSerializable(typeof(Container))]
[JsonSerializable(typeof(EquipmentUnit))]
[JsonSerializable(typeof(LineTerminal))]
[JsonSerializable(typeof(LocodeEntry))]
[JsonSerializable(typeof(LocodePage))]
[JsonSerializable(typeof(Order))]
[JsonSerializable(typeof(Place))]
[JsonSerializable(typeof(Quote))]
[JsonSerializable(typeof(QuoteContainer))]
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
[JsonSerializable(typeof(Ixrito.Application.GeoBounds))]
public sealed partial class DrayageRelayJson : JsonSerializerContext
{
}
