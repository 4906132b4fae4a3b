#nullable enable
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8604 // Possible null reference argument for parameter

namespace Ixrito.Drayage.Application
{
    using global::System.Text.Json.Serialization.Metadata;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;

    public sealed partial class DrayageRelayJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] LocodeEntryPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[9];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.LocodeEntry),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.LocodeEntry)obj).Locode,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Locode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodeEntry).GetProperty("Locode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)!
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.LocodeEntry),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.LocodeEntry)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodeEntry).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)!
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.LocodeEntry),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.LocodeEntry)obj).Country,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Country",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodeEntry).GetProperty("Country", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)!
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.LocodeEntry),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.LocodeEntry)obj).Subdivision,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Subdivision",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodeEntry).GetProperty("Subdivision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)!
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            var info4 = new JsonPropertyInfoValues<global::System.Nullable<double>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.LocodeEntry),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.LocodeEntry)obj).Latitude,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Latitude",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodeEntry).GetProperty("Latitude", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<double>), global::System.Type.EmptyTypes, modifiers: null)!
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<double>>(options, info4);
            var info5 = new JsonPropertyInfoValues<global::System.Nullable<double>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.LocodeEntry),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.LocodeEntry)obj).Longitude,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Longitude",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodeEntry).GetProperty("Longitude", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<double>), global::System.Type.EmptyTypes, modifiers: null)!
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<double>>(options, info5);
            var info6 = new JsonPropertyInfoValues<global::Ixrito.Drayage.Application.LocodeFunctions>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.LocodeEntry),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.LocodeEntry)obj).Functions,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Functions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodeEntry).GetProperty("Functions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Ixrito.Drayage.Application.LocodeFunctions), global::System.Type.EmptyTypes, modifiers: null)!
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Ixrito.Drayage.Application.LocodeFunctions>(options, info6);
            var info7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.LocodeEntry),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.LocodeEntry)obj).IsPort,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsPort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodeEntry).GetProperty("IsPort", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)!
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
            var info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.LocodeEntry),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.LocodeEntry)obj).ComposedLabel,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ComposedLabel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodeEntry).GetProperty("ComposedLabel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)!
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
            properties[8].IsGetNullable = false;
            return properties;
        }

        private void LocodeEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Ixrito.Drayage.Application.LocodeEntry? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_locode, value.Locode);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_country, value.Country);
            writer.WriteString(PropName_subdivision, value.Subdivision);
            writer.WritePropertyName(PropName_latitude);
            JsonSerializer.Serialize(writer, value.Latitude, NullableDouble);
            writer.WritePropertyName(PropName_longitude);
            JsonSerializer.Serialize(writer, value.Longitude, NullableDouble);
            writer.WritePropertyName(PropName_functions);
            JsonSerializer.Serialize(writer, value.Functions, LocodeFunctions);
            writer.WriteBoolean(PropName_isPort, value.IsPort);
            writer.WriteString(PropName_composedLabel, value.ComposedLabel);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] LocodeEntryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Locode",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Country",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Subdivision",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Latitude",
                ParameterType = typeof(global::System.Nullable<double>),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Longitude",
                ParameterType = typeof(global::System.Nullable<double>),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Functions",
                ParameterType = typeof(global::Ixrito.Drayage.Application.LocodeFunctions),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = global::Ixrito.Drayage.Application.LocodeFunctions.None,
                IsNullable = false
            },
        };
        public JsonTypeInfo<global::Ixrito.Drayage.Application.LocodeFunctions> LocodeFunctions => _LocodeFunctions ??= (JsonTypeInfo<global::Ixrito.Drayage.Application.LocodeFunctions>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.LocodeFunctions));
        private JsonTypeInfo<global::Ixrito.Drayage.Application.LocodeFunctions> Create_LocodeFunctions(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.LocodeFunctions>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.LocodeFunctions> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Ixrito.Drayage.Application.LocodeFunctions>(options, JsonMetadataServices.GetEnumConverter<global::Ixrito.Drayage.Application.LocodeFunctions>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::Ixrito.Drayage.Application.LocodeKind> LocodeKind => _LocodeKind ??= (JsonTypeInfo<global::Ixrito.Drayage.Application.LocodeKind>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.LocodeKind));
        private JsonTypeInfo<global::Ixrito.Drayage.Application.LocodeKind> Create_LocodeKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.LocodeKind>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.LocodeKind> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Ixrito.Drayage.Application.LocodeKind>(options, JsonMetadataServices.GetEnumConverter<global::Ixrito.Drayage.Application.LocodeKind>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::Ixrito.Drayage.Application.LocodePage> LocodePage => _LocodePage ??= (JsonTypeInfo<global::Ixrito.Drayage.Application.LocodePage>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.LocodePage));
        private JsonTypeInfo<global::Ixrito.Drayage.Application.LocodePage> Create_LocodePage(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.LocodePage>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.LocodePage> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Ixrito.Drayage.Application.LocodePage>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Ixrito.Drayage.Application.LocodePage((global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.LocodeEntry>)args[0], (long)args[1]),
                    PropertyMetadataInitializer = _ => LocodePagePropInit(options),
                    ConstructorParameterMetadataInitializer = LocodePageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.LocodePage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] {typeof(global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.LocodeEntry>), typeof(long)}, modifiers: null),
                    SerializeHandler = LocodePageSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Ixrito.Drayage.Application.LocodePage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
