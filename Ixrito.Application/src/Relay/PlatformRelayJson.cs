using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace Ixrito.Application.Relay
{
    [JsonSourceGenerationOptions(IncludeFields=true)]
    [JsonSerializable(typeof(global::System.String))]
    [JsonSerializable(typeof(global::System.Int32))]
    [JsonSerializable(typeof(global::System.Boolean))]
    [JsonSerializable(typeof(global::Ixrito.Application.GeoBounds))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Application.GeometryFeature>))]
    [JsonSerializable(typeof(global::Ixrito.Application.MapTile))]
    public sealed partial class PlatformRelayJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
