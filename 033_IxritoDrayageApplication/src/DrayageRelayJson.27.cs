namespace Ixrito.Drayage.Application;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(Terminal))]
[JsonSerializable(typeof(ShippingLine))]
[JsonSerializable(typeof(Yard))]
[JsonSerializable(typeof(YardPosition))]
[JsonSerializable(typeof(LineTerminal))]
[JsonSerializable(typeof(IReadOnlyList<Terminal>))]
[JsonSerializable(typeof(IReadOnlyList<ShippingLine>))]
[JsonSerializable(typeof(IReadOnlyList<Yard>))]
[JsonSerializable(typeof(IReadOnlyList<YardPosition>))]
[JsonSerializable(typeof(IReadOnlyList<LineTerminal>))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public sealed partial class DrayageRelayJson : JsonSerializerContext;
