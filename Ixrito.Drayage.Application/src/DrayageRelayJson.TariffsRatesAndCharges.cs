namespace Ixrito.Drayage.Application;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(Tariff))]
[JsonSerializable(typeof(Rate))]
[JsonSerializable(typeof(Charge))]
[JsonSerializable(typeof(IReadOnlyList<Tariff>))]
[JsonSerializable(typeof(IReadOnlyList<Rate>))]
[JsonSerializable(typeof(IReadOnlyList<Charge>))]
public partial class DrayageRelayJson;
