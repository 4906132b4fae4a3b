namespace Ixrito.Drayage.Application;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(Order))]
[JsonSerializable(typeof(Container))]
[JsonSerializable(typeof(Appointment))]
[JsonSerializable(typeof(IReadOnlyList<Order>))]
[JsonSerializable(typeof(IReadOnlyList<Container>))]
[JsonSerializable(typeof(IReadOnlyList<Appointment>))]
[JsonSerializable(typeof(System.DateOnly))]
public partial class DrayageRelayJson;
