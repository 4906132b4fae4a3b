namespace Ixrito.Drayage.Application
{
    using System;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public sealed partial class DrayageRelayJson
    {
        public JsonTypeInfo<global::Ixrito.Drayage.Application.Rate> Rate { get => _Rate ?? (_Rate = (JsonTypeInfo<global::Ixrito.Drayage.Application.Rate>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.Rate))); }

        private JsonTypeInfo<global::Ixrito.Drayage.Application.RailCrossing> Create_RailCrossing(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.RailCrossing>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.RailCrossing> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Ixrito.Drayage.Application.RailCrossing>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Ixrito.Drayage.Application.RailCrossing((string)args[0], (string)args[1], (bool)args[2], (bool?)args[3], (string?)args[4], (string?)args[5], (string?)args[6], (global::Ixrito.Application.GeoBounds)args[7], (string)args[8]),
                    PropertyMetadataInitializer = _ => RailCrossingPropInit(options),
                    ConstructorParameterMetadataInitializer = RailCrossingCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(bool), typeof(bool?), typeof(string), typeof(string), typeof(string), typeof(global::Ixrito.Application.GeoBounds), typeof(string)], modifiers: null),
                    SerializeHandler = RailCrossingSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Ixrito.Drayage.Application.RailCrossing>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] RailCrossingPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[10];
            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), [], modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).CrossingId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CrossingId",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("CrossingId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), [], modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            JsonPropertyInfoValues<bool> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).Open,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Open",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("Open", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), [], modifiers: null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            JsonPropertyInfoValues<bool?> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).Public,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Public",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("Public", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool?), [], modifiers: null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            JsonPropertyInfoValues<string?> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).WarningDevice,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WarningDevice",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("WarningDevice", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), [], modifiers: null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            JsonPropertyInfoValues<string?> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).Railroad,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Railroad",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("Railroad", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), [], modifiers: null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            JsonPropertyInfoValues<string?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).Street,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Street",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("Street", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), [], modifiers: null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            JsonPropertyInfoValues<global::Ixrito.Application.GeoBounds> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).Bounds,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Bounds",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("Bounds", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::Ixrito.Application.GeoBounds), [], modifiers: null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            JsonPropertyInfoValues<string> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).GeometryJson,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GeometryJson",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("GeometryJson", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), [], modifiers: null)
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;
            JsonPropertyInfoValues<global::Ixrito.Drayage.Application.RoadFeature> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.RailCrossing),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.RailCrossing)obj).Feature!,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Feature",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.RailCrossing).GetProperty("Feature", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::Ixrito.Drayage.Application.RoadFeature), [], modifiers: null)
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            return properties;
        }

        private void RailCrossingSerializeHandler(Utf8JsonWriter writer, global::Ixrito.Drayage.Application.RailCrossing? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_crossingId, value.CrossingId);
            writer.WriteBoolean(PropName_open, value.Open);
            writer.WritePropertyName(PropName_public);
            JsonSerializer.Serialize(writer, value.Public, NullableBoolean);
            writer.WriteString(PropName_warningDevice, value.WarningDevice);
            writer.WriteString(PropName_railroad, value.Railroad);
            writer.WriteString(PropName_street, value.Street);
            writer.WritePropertyName(PropName_bounds);
            GeoBoundsSerializeHandler(writer, value.Bounds);
            writer.WriteString(PropName_geometryJson, value.GeometryJson);
            writer.WritePropertyName(PropName_feature);
            RoadFeatureSerializeHandler(writer, value.Feature);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] RailCrossingCtorParamInit() => [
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
                Name = "CrossingId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Open",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Public",
                ParameterType = typeof(bool?),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "WarningDevice",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Railroad",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Street",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Bounds",
                ParameterType = typeof(global::Ixrito.Application.GeoBounds),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "GeometryJson",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        ];
    }
}
