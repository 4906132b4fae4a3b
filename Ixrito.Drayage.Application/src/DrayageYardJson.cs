using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

/// <summary>Yard seam; complete source-generated resolver for yard, equipment, load, and rates paths.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Yard))]
[JsonSerializable(typeof(Zone))]
[JsonSerializable(typeof(IReadOnlyList<Zone>))]
[JsonSerializable(typeof(YardPosition))]
[JsonSerializable(typeof(IReadOnlyList<YardPosition>))]
[JsonSerializable(typeof(Trip))]
[JsonSerializable(typeof(IReadOnlyList<Trip>))]
[JsonSerializable(typeof(Place))]
[JsonSerializable(typeof(IReadOnlyList<Place>))]
[JsonSerializable(typeof(Container))]
[JsonSerializable(typeof(IReadOnlyList<Container>))]
[JsonSerializable(typeof(Order))]
[JsonSerializable(typeof(Booking))]
[JsonSerializable(typeof(BookingContainer))]
[JsonSerializable(typeof(IReadOnlyList<Booking>))]
[JsonSerializable(typeof(IReadOnlyList<BookingContainer>))]
[JsonSerializable(typeof(EquipmentUnit))]
[JsonSerializable(typeof(IReadOnlyList<EquipmentUnit>))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]
public sealed partial class DrayageYardJson : JsonSerializerContext;
