using System.Text.Json.Serialization;

namespace Ixrito.Application.Relay
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(RelayCall))]
    [JsonSerializable(typeof(RelayReply))]
    [JsonSerializable(typeof(RelayFault))]
    public sealed partial class RelayJson : JsonSerializerContext
    {
    }
}
