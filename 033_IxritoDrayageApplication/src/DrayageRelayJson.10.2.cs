namespace Ixrito.Drayage.Application;

using System.Text.Json.Serialization;
using Ixrito.Application;

[JsonSerializable(typeof(IReadOnlyList<TruckNetworkSegment>))]
[JsonSerializable(typeof(IReadOnlyList<string>))]
[JsonSerializable(typeof(GeoBounds))]
public partial class DrayageRelayJson;
