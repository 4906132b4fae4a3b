using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

/// <summary>Rates, lanes, service area, terminals, lines, zones, ports, and related requests.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Tariff))]
[JsonSerializable(typeof(Lane))]
[JsonSerializable(typeof(Rate))]
[JsonSerializable(typeof(ServiceAreaRule))]
[JsonSerializable(typeof(Terminal))]
[JsonSerializable(typeof(LineTerminal))]
[JsonSerializable(typeof(ShippingLine))]
[JsonSerializable(typeof(Quote))]
[JsonSerializable(typeof(QuoteContainer))]
[JsonSerializable(typeof(Zone))]
[JsonSerializable(typeof(ZoneMembership))]
[JsonSerializable(typeof(IReadOnlyList<Tariff>))]
[JsonSerializable(typeof(IReadOnlyList<Lane>))]
[JsonSerializable(typeof(IReadOnlyList<Rate>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaRule>))]
[JsonSerializable(typeof(IReadOnlyList<Terminal>))]
[JsonSerializable(typeof(IReadOnlyList<LineTerminal>))]
[JsonSerializable(typeof(IReadOnlyList<ShippingLine>))]
[JsonSerializable(typeof(IReadOnlyList<Quote>))]
[JsonSerializable(typeof(IReadOnlyList<QuoteContainer>))]
[JsonSerializable(typeof(IReadOnlyList<Zone>))]
[JsonSerializable(typeof(IReadOnlyList<ZoneMembership>))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(DateOnly))]
[JsonSerializable(typeof(int))]
public sealed partial class DrayageRatesJson : JsonSerializerContext;
