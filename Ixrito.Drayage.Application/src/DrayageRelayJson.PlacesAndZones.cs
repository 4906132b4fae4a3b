namespace Ixrito.Drayage.Application;

using Ixrito.Application;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

[JsonSerializable(typeof(IReadOnlyCollection<string>))]
[JsonSerializable(typeof(Yard))]
[JsonSerializable(typeof(IReadOnlyList<Yard>))]
[JsonSerializable(typeof(Terminal))]
[JsonSerializable(typeof(IReadOnlyList<Terminal>))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, CityLocation>))]
[JsonSerializable(typeof(IReadOnlyList<CityLocation>))]
[JsonSerializable(typeof(IReadOnlyList<LocodeEntry>))]
[JsonSerializable(typeof(IReadOnlyList<CityPostalCode>))]
[JsonSerializable(typeof(IReadOnlyList<PostalCity>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaCity>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaMarket>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaCounty>))]
[JsonSerializable(typeof(IReadOnlyList<ZoneMembership>))]
[JsonSerializable(typeof(IReadOnlyList<IsoCountry>))]
[JsonSerializable(typeof(IReadOnlyList<Zone>))]
[JsonSerializable(typeof(Zone))]
[JsonSerializable(typeof(ZoneMembership))]
[JsonSerializable(typeof(CityPostalCode))]
[JsonSerializable(typeof(CatalogueTerminalPage))]
[JsonSerializable(typeof(IReadOnlyList<CatalogueTerminal>))]
[JsonSerializable(typeof(Place))]
[JsonSerializable(typeof(IReadOnlyList<Place>))]
[JsonSerializable(typeof(LocodeEntry))]
[JsonSerializable(typeof(LocodePage))]
[JsonSerializable(typeof(LocodeQuery))]
[JsonSerializable(typeof(int))]
public partial class DrayageRelayJson;
