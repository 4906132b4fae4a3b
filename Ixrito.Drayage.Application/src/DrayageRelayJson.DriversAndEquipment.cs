namespace Ixrito.Drayage.Application;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(DrayageDriver))]
[JsonSerializable(typeof(IReadOnlyList<DrayageDriver>))]
[JsonSerializable(typeof(EquipmentUnit))]
[JsonSerializable(typeof(IReadOnlyList<EquipmentUnit>))]
public partial class DrayageRelayJson;
