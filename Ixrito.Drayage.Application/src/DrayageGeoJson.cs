using System.Collections.Generic;
using System.Text.Json.Serialization;
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>Native-AOT JSON for geo payloads.</summary>
[JsonSerializable(typeof(Place))]
[JsonSerializable(typeof(Zone))]
[JsonSerializable(typeof(Yard))]
[JsonSerializable(typeof(GeoBounds))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(IReadOnlyCollection<string>))]
[JsonSerializable(typeof(IReadOnlyList<Place>))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, CityLocation>))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public sealed partial class DrayageGeoJson : JsonSerializerContext;
