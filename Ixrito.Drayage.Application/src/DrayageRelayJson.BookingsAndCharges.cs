namespace Ixrito.Drayage.Application;

using System.Text.Json.Serialization;
using Ixrito.Application;

[JsonSerializable(typeof(Booking))]
[JsonSerializable(typeof(IReadOnlyList<Booking>))]
[JsonSerializable(typeof(BookingContainer))]
[JsonSerializable(typeof(IReadOnlyList<BookingContainer>))]
[JsonSerializable(typeof(ChargeOwnerKind))]
[JsonSerializable(typeof(Charge))]
[JsonSerializable(typeof(IReadOnlyList<Charge>))]
public partial class DrayageRelayJson;
