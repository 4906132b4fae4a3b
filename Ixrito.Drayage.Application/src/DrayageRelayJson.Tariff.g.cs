namespace Ixrito.Drayage.Application
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class DrayageRelayJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] TariffPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[10];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::Ixrito.Drayage.Application.TariffDirection>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).Direction,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Direction",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("Direction", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Ixrito.Drayage.Application.TariffDirection), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).PartyOrganizationId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PartyOrganizationId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("PartyOrganizationId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).Market,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Market",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("Market", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).Note,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Note",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("Note", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new JsonPropertyInfoValues<global::System.Nullable<global::System.DateOnly>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).From,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "From",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("From", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateOnly>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<global::System.Nullable<global::System.DateOnly>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).To,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "To",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("To", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateOnly>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<global::Ixrito.Drayage.Application.TariffStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).Status,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("Status", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Ixrito.Drayage.Application.TariffStatus), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).ChangedAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChangedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("ChangedAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateTimeOffset>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.Tariff),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.Tariff)obj).IsStandard,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsStandard",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Tariff).GetProperty("IsStandard", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

            return properties;
        }

        private void TariffSerializeHandler(Utf8JsonWriter writer, global::Ixrito.Drayage.Application.Tariff? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_id, value.Id);
            writer.WritePropertyName(PropName_direction);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Direction, this.TariffDirection);
            writer.WriteString(PropName_partyOrganizationId, value.PartyOrganizationId);
            writer.WriteString(PropName_market, value.Market);
            writer.WriteString(PropName_note, value.Note);
            writer.WritePropertyName(PropName_from);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.From, NullableDateOnly);
            writer.WritePropertyName(PropName_to);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.To, NullableDateOnly);
            writer.WritePropertyName(PropName_status);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Status, this.TariffStatus);
            writer.WritePropertyName(PropName_changedAt);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ChangedAt, NullableDateTimeOffset);
            writer.WriteBoolean(PropName_isStandard, value.IsStandard);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] TariffCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Direction",
                ParameterType = typeof(global::Ixrito.Drayage.Application.TariffDirection),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "PartyOrganizationId",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Market",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
            new()
            {
                Name = "Note",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
            new()
            {
                Name = "From",
                ParameterType = typeof(global::System.Nullable<global::System.DateOnly>),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "To",
                ParameterType = typeof(global::System.Nullable<global::System.DateOnly>),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Status",
                ParameterType = typeof(global::Ixrito.Drayage.Application.TariffStatus),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = global::Ixrito.Drayage.Application.TariffStatus.Active,
                IsNullable = false,
            },
            new()
            {
                Name = "ChangedAt",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        public JsonTypeInfo<global::Ixrito.Drayage.Application.TariffDirection> TariffDirection => _TariffDirection ?? (_TariffDirection = (JsonTypeInfo<global::Ixrito.Drayage.Application.TariffDirection>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.TariffDirection)));
        private JsonTypeInfo<global::Ixrito.Drayage.Application.TariffDirection> Create_TariffDirection(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.TariffDirection>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.TariffDirection> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Ixrito.Drayage.Application.TariffDirection>(options, JsonMetadataServices.GetEnumConverter<global::Ixrito.Drayage.Application.TariffDirection>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::Ixrito.Drayage.Application.TariffStatus> TariffStatus => _TariffStatus ?? (_TariffStatus = (JsonTypeInfo<global::Ixrito.Drayage.Application.TariffStatus>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.TariffStatus)));
        private JsonTypeInfo<global::Ixrito.Drayage.Application.TariffStatus> Create_TariffStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.TariffStatus>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.TariffStatus> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Ixrito.Drayage.Application.TariffStatus>(options, JsonMetadataServices.GetEnumConverter<global::Ixrito.Drayage.Application.TariffStatus>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::Ixrito.Drayage.Application.Terminal> Terminal => _Terminal ?? (_Terminal = (JsonTypeInfo<global::Ixrito.Drayage.Application.Terminal>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.Terminal)));
    }
}
