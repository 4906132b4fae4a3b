using System.Text.Json.Serialization;
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>Runtime UN/LOCODE and geography seam; complete source-generated resolver.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(CatalogueTerminalPage))]
[JsonSerializable(typeof(IReadOnlyList<LocodeEntry>))]
[JsonSerializable(typeof(IReadOnlyList<CatalogueTerminal>))]
[JsonSerializable(typeof(LocodeEntry))]
[JsonSerializable(typeof(LocodeQuery))]
[JsonSerializable(typeof(LocodePage))]
[JsonSerializable(typeof(IReadOnlyList<PostalCity>))]
[JsonSerializable(typeof(IReadOnlyList<CityPostalCode>))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, CityLocation>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaCity>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaCounty>))]
[JsonSerializable(typeof(IReadOnlyList<ServiceAreaMarket>))]
[JsonSerializable(typeof(IReadOnlyList<HazmatRoute>))]
[JsonSerializable(typeof(IReadOnlyList<WeighStation>))]
[JsonSerializable(typeof(IReadOnlyList<RailCrossing>))]
[JsonSerializable(typeof(IReadOnlyList<LowBridge>))]
[JsonSerializable(typeof(IReadOnlyList<TruckParking>))]
[JsonSerializable(typeof(IReadOnlyList<TruckNetworkSegment>))]
[JsonSerializable(typeof(IReadOnlyList<IsoCountry>))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(IReadOnlyCollection<string>))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(GeoBounds))]
public sealed partial class DrayageLocodeJson : JsonSerializerContext;
