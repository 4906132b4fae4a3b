#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable IL2026, IL3050
#nullable disable annotations // Nullable info preserved in annotations (see https://github.com/dotnet/runtime/issues/97942)

namespace Ixrito.Drayage.Application
{
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class DrayageRelayJson : global::System.Text.Json.Serialization.JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonParameterInfoValues[] OrderCtorParamInit()
        {
            return [
                new()
                {
                    Name = "Ref",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "BookingRef",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "CustomerOrganizationId",
                    ParameterType = typeof(string),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "LaneCode",
                    ParameterType = typeof(string),
                    Position = 3,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "ContainerLineId",
                    ParameterType = typeof(string),
                    Position = 4,
                    HasDefaultValue = true,
                    DefaultValue = "",
                    IsNullable = false,
                },
                new()
                {
                    Name = "SecondContainerLineId",
                    ParameterType = typeof(string),
                    Position = 5,
                    HasDefaultValue = true,
                    DefaultValue = "",
                    IsNullable = false,
                },
                new()
                {
                    Name = "ChangedAt",
                    ParameterType = typeof(global::System.DateTimeOffset?),
                    Position = 6,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Parties",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.RecordParty>),
                    Position = 7,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                }];
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Ixrito.Drayage.Application.PerDiemSchedule> PerDiemSchedule
        {
            get => _PerDiemSchedule ??= (JsonTypeInfo<global::Ixrito.Drayage.Application.PerDiemSchedule>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.PerDiemSchedule));
        }

        private JsonTypeInfo<global::Ixrito.Drayage.Application.PerDiemSchedule> Create_PerDiemSchedule(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.PerDiemSchedule>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.PerDiemSchedule> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Ixrito.Drayage.Application.PerDiemSchedule> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Ixrito.Drayage.Application.PerDiemSchedule((int)args[0], (global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.PerDiemTier>)args[1]),
                    PropertyMetadataInitializer = _ => PerDiemSchedulePropInit(options),
                    ConstructorParameterMetadataInitializer = PerDiemScheduleCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.PerDiemSchedule).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(int), typeof(global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.PerDiemTier>)], modifiers: null),
                    SerializeHandler = PerDiemScheduleSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PerDiemSchedulePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            JsonPropertyInfoValues<int> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.PerDiemSchedule),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.PerDiemSchedule)obj).FreeDays,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FreeDays",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.PerDiemSchedule).GetProperty("FreeDays", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.PerDiemTier>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.PerDiemSchedule),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.PerDiemSchedule)obj).Tiers,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tiers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.PerDiemSchedule).GetProperty("Tiers", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.PerDiemTier>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private void PerDiemScheduleSerializeHandler(Utf8JsonWriter writer, global::Ixrito.Drayage.Application.PerDiemSchedule? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_freeDays, value.FreeDays);
            writer.WritePropertyName(PropName_tiers);
            IReadOnlyListPerDiemTierSerializeHandler(writer, value.Tiers);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PerDiemScheduleCtorParamInit()
        {
            return [
                new()
                {
                    Name = "FreeDays",
                    ParameterType = typeof(int),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Tiers",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.PerDiemTier>),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                }];
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Ixrito.Drayage.Application.PerDiemTier> PerDiemTier
        {
            get => _PerDiemTier ??= (JsonTypeInfo<global::Ixrito.Drayage.Application.PerDiemTier>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.PerDiemTier));
        }

        private JsonTypeInfo<global::Ixrito.Drayage.Application.PerDiemTier> Create_PerDiemTier(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.PerDiemTier>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.PerDiemTier> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Ixrito.Drayage.Application.PerDiemTier> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Ixrito.Drayage.Application.PerDiemTier((string)args[0], (int)args[1], (int?)args[2], (decimal)args[3]),
                    PropertyMetadataInitializer = _ => PerDiemTierPropInit(options),
                    ConstructorParameterMetadataInitializer = PerDiemTierCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.PerDiemTier).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(int), typeof(int?), typeof(decimal)], modifiers: null),
                    SerializeHandler = PerDiemTierSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PerDiemTierPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.PerDiemTier),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.PerDiemTier)obj).SizeGroup,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SizeGroup",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.PerDiemTier).GetProperty("SizeGroup", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<int> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.PerDiemTier),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.PerDiemTier)obj).FromDay,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FromDay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.PerDiemTier).GetProperty("FromDay", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            JsonPropertyInfoValues<int?> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.PerDiemTier),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.PerDiemTier)obj).ToDay,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ToDay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.PerDiemTier).GetProperty("ToDay", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            JsonPropertyInfoValues<decimal> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.PerDiemTier),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.PerDiemTier)obj).DailyRate,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DailyRate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.PerDiemTier).GetProperty("DailyRate", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void PerDiemTierSerializeHandler(Utf8JsonWriter writer, global::Ixrito.Drayage.Application.PerDiemTier? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_sizeGroup, value.SizeGroup);
            writer.WriteNumber(PropName_fromDay, value.FromDay);
            writer.WritePropertyName(PropName_toDay);
            JsonSerializer.Serialize(writer, value.ToDay, NullableInt32);
            writer.WriteNumber(PropName_dailyRate, value.DailyRate);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] PerDiemTierCtorParamInit()
        {
            return [
                new()
                {
                    Name = "SizeGroup",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "FromDay",
                    ParameterType = typeof(int),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "ToDay",
                    ParameterType = typeof(int?),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "DailyRate",
                    ParameterType = typeof(decimal),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                }];
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Ixrito.Drayage.Application.Place> Place
        {
            get => _Place ??= (JsonTypeInfo<global::Ixrito.Drayage.Application.Place>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.Place));
        }
    }
}
