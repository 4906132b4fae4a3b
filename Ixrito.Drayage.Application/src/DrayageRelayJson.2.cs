/*
 * Declares a System.Text.Json serializer context whose serialization code is produced by the
 * source generator at compile time instead of through reflection at runtime. The class is partial
 * and its body is empty because the generator writes the other half. That half holds the metadata
 * for every type named in the attributes, along with the type-info properties callers pass to
 * JsonSerializer. Metadata exists only for the exact types listed, so a type left out has none in
 * this context.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

// The camelCase policy applies to property names of every listed type, so a property named
// PostalCode is read and written as "postalCode". Metadata is keyed by exact type, not by element
// type. That is why each IReadOnlyList<T>, IReadOnlyCollection<string> and IReadOnlyDictionary
// shape is listed separately from its element type, even though every element type is in the list
// too. The primitives bool, double, int, string and DateOnly are listed so single scalar values
// can go through this context directly.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Appointment))]
[JsonSerializable(typeof(Booking))]
[JsonSerializable(typeof(BookingContainer))]
[JsonSerializable(typeof(CatalogueTerminalPage))]
[JsonSerializable(typeof(Charge))]
[JsonSerializable(typeof(ChargeOwnerKind))]
[JsonSerializable(typeof(CityPostalCode))]
[JsonSerializable(typeof(Container))]
[JsonSerializable(typeof(GeoBounds))]
[JsonSerializable(typeof(DrayageDriver))]
[JsonSerializable(typeof(EquipmentUnit))]
[JsonSerializable(typeof(IReadOnlyCollection<string>))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, CityLocation>))]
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
[JsonSerializable(typeof(IReadOnlyList<string>))]
[JsonSerializable(typeof(Lane))]
[JsonSerializable(typeof(LineTerminal))]
[JsonSerializable(typeof(LocodeEntry))]
[JsonSerializable(typeof(LocodePage))]
[JsonSerializable(typeof(LocodeQuery))]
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
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(DateOnly))]
public sealed partial class DrayageRelayJson : JsonSerializerContext
{
}
