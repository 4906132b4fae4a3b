using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

/// <summary>Resolver source-generated for the load and drayage JSON seams.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Place))]
[JsonSerializable(typeof(IReadOnlyList<Place>))]
[JsonSerializable(typeof(Container))]
[JsonSerializable(typeof(IReadOnlyList<Container>))]
[JsonSerializable(typeof(Order))]
[JsonSerializable(typeof(IReadOnlyList<Order>))]
[JsonSerializable(typeof(Booking))]
[JsonSerializable(typeof(BookingContainer))]
[JsonSerializable(typeof(IReadOnlyList<Booking>))]
[JsonSerializable(typeof(IReadOnlyList<BookingContainer>))]
[JsonSerializable(typeof(Trip))]
[JsonSerializable(typeof(IReadOnlyList<Trip>))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(Appointment))]
[JsonSerializable(typeof(IReadOnlyList<Appointment>))]
public sealed partial class DrayageJson : JsonSerializerContext;
