/*
 * Supplies System.Text.Json metadata for YardPosition, YardUnitKind and Zone as part of a
 * serializer context, so these types can be read and written without reflection-based discovery.
 * The public YardUnitKind and Zone properties cache the JsonTypeInfo that Options.GetTypeInfo
 * returns. The Create_ methods build that metadata. Each one first lets a converter registered at
 * runtime in the options take over. Otherwise it describes how to construct the object, its
 * properties, its constructor parameters and a direct write routine. For YardPosition, the
 * constructor lambda, the parameter list and the property list must agree on order and types.
 */
#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8604 // Possible null reference argument
#pragma warning disable CS8619 // Nullability of reference types
#pragma warning disable CS8620 // Argument cannot be used for parameter due to differences in the nullability of reference types
#pragma warning disable CS8621
#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate
#pragma warning disable CS8631 // The type cannot be used as type parameter in the generic type or method. Nullability of type argument doesn't match constraint type

namespace Ixrito.Drayage.Application
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public sealed partial class DrayageRelayJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Returns YardPosition metadata. If the options carry a runtime converter for
        /// YardPosition, TryGetTypeInfoForRuntimeCustomConverter supplies that metadata and the
        /// whole object description below is skipped. Otherwise the object description is built and
        /// turned into metadata by CreateObjectInfo.
        /// </summary>
        private JsonTypeInfo<global::Ixrito.Drayage.Application.YardPosition> Create_YardPosition(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.YardPosition>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.YardPosition>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Ixrito.Drayage.Application.YardPosition> objectInfo = new JsonObjectInfoValues<global::Ixrito.Drayage.Application.YardPosition>
                {
                    // With no parameterless creator, reading always goes through the five-argument
                    // constructor. args[0]..args[4] line up with Position 0..4 in
                    // YardPositionCtorParamInit, so reordering one without the other would cast
                    // the wrong value. For example, args[3] must hold the Kind value for the
                    // YardUnitKind cast to succeed.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Ixrito.Drayage.Application.YardPosition((global::System.String)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::Ixrito.Drayage.Application.YardUnitKind)args[3], (global::System.DateTimeOffset)args[4]),
                    PropertyMetadataInitializer = _ => YardPositionPropInit(options),
                    ConstructorParameterMetadataInitializer = YardPositionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.YardPosition).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::Ixrito.Drayage.Application.YardUnitKind), typeof(global::System.DateTimeOffset)}, null),
                    SerializeHandler = YardPositionSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Ixrito.Drayage.Application.YardPosition>(options, objectInfo);
                // Null means the number handling configured on the options applies, with no
                // override for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches so the returned metadata, including metadata from a runtime
            // converter, is tied to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds six property descriptions. The first five correspond to the constructor
        /// parameters. The sixth, Id, has no setter and is not a constructor parameter, so it can
        /// only be written, never read back into an object.
        /// </summary>
        private static JsonPropertyInfo[] YardPositionPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[6];

            var info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.YardPosition),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.YardPosition)obj).YardId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "YardId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.YardPosition).GetProperty("YardId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            // Both flags mark YardId as non-nullable for reading and writing. The serializer can
            // use them to reject null when the options respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.YardPosition),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.YardPosition)obj).Position,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Position",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.YardPosition).GetProperty("Position", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Position gets the same non-nullable string setup as YardId.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.YardPosition),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.YardPosition)obj).UnitNum,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnitNum",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.YardPosition).GetProperty("UnitNum", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // UnitNum is described the same way: a non-nullable string with an init-only setter
            // that throws.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<global::Ixrito.Drayage.Application.YardUnitKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.YardPosition),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.YardPosition)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.YardPosition).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Ixrito.Drayage.Application.YardUnitKind), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Kind is a value type, so no nullability flags are set. Its converter is resolved
            // from the options, which leads to the enum metadata below.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::Ixrito.Drayage.Application.YardUnitKind>(options, info3);

            var info4 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.YardPosition),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.YardPosition)obj).GatedInAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GatedInAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.YardPosition).GetProperty("GatedInAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            // GatedInAt is also a value type and gets no nullability flags.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Ixrito.Drayage.Application.YardPosition),
                Converter = null,
                Getter = static obj => ((global::Ixrito.Drayage.Application.YardPosition)obj).Id,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.YardPosition).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);
            // Only the getter side is flagged, because there is no setter to flag.
            properties[5].IsGetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes a YardPosition as one JSON object with a fixed property order: YardId, Position,
        /// UnitNum, Kind, GatedInAt, Id. The names come from the PropName_ fields.
        /// </summary>
        private void YardPositionSerializeHandler(Utf8JsonWriter writer, global::Ixrito.Drayage.Application.YardPosition? value)
        {
            // Casting to object makes this a plain reference null check that ignores any equality
            // operator the type might declare. A null instance becomes a JSON null rather than an
            // object.
            if ((object?)value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The string WriteString overloads write a JSON null when the value is null, so a null
            // string here does not throw.
            writer.WriteString(PropName_yardId, value.YardId);
            writer.WriteString(PropName_position, value.Position);
            writer.WriteString(PropName_unitNum, value.UnitNum);
            // Kind is written through the YardUnitKind metadata rather than as a fixed number. Its
            // format therefore follows whatever converter that metadata resolves, such as a
            // runtime enum converter in the options.
            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, this.YardUnitKind);
            // The DateTimeOffset overload writes the value as an ISO 8601 string, offset included.
            writer.WriteString(PropName_gatedInAt, value.GatedInAt);
            // Id is written even though reading never sets it.
            writer.WriteString(PropName_id, value.Id);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the five constructor parameters used when reading. Name is how a JSON property
        /// is matched to a parameter. Position is the index into the args array passed to the
        /// constructor lambda. With HasDefaultValue false and no default given, a JSON property
        /// that is absent leaves its argument at the type's default unless the options demand
        /// constructor parameters.
        /// </summary>
        private static JsonParameterInfoValues[] YardPositionCtorParamInit()
        {
            return new[]
            {
                new JsonParameterInfoValues
                {
                    // For example, a JSON "Kind" property binds to the entry with Position 3 and
                    // arrives as args[3], which is then cast to YardUnitKind.
                    Name = "YardId",
                    ParameterType = typeof(global::System.String),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "Position",
                    ParameterType = typeof(global::System.String),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "UnitNum",
                    ParameterType = typeof(global::System.String),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "Kind",
                    ParameterType = typeof(global::Ixrito.Drayage.Application.YardUnitKind),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "GatedInAt",
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
            };
        }

        /// <summary>
        /// The serialization metadata for <see cref="global::Ixrito.Drayage.Application.YardUnitKind" />.
        /// </summary>
        public JsonTypeInfo<global::Ixrito.Drayage.Application.YardUnitKind> YardUnitKind
        {
            // The first access asks the options for the metadata and stores it, and later accesses
            // return the stored instance. Two threads reaching this at once can both call
            // GetTypeInfo, and whichever assignment happens last is kept.
            get => this._YardUnitKind ??= (JsonTypeInfo<global::Ixrito.Drayage.Application.YardUnitKind>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.YardUnitKind));
        }

        /// <summary>
        /// Returns YardUnitKind metadata as a simple value type with no property list. A converter
        /// registered at runtime wins. Otherwise the enum converter that GetEnumConverter provides
        /// for these options is used.
        /// </summary>
        private JsonTypeInfo<global::Ixrito.Drayage.Application.YardUnitKind> Create_YardUnitKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.YardUnitKind>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.YardUnitKind>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Ixrito.Drayage.Application.YardUnitKind>(options, JsonMetadataServices.GetEnumConverter<global::Ixrito.Drayage.Application.YardUnitKind>(options));
            }
            // As with the other types, the metadata is marked as originating from this context on
            // either path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// The serialization metadata for <see cref="global::Ixrito.Drayage.Application.Zone" />.
        /// </summary>
        public JsonTypeInfo<global::Ixrito.Drayage.Application.Zone> Zone
        {
            // Zone is cached lazily with the same pattern as YardUnitKind, including the same
            // behavior when two threads read it first at the same time.
            get => this._Zone ??= (JsonTypeInfo<global::Ixrito.Drayage.Application.Zone>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.Zone));
        }

        /// <summary>
        /// Builds Zone metadata in the same way as YardPosition: a runtime converter is tried
        /// first, otherwise construction goes through a six-argument constructor, with
        /// ZonePropInit, ZoneCtorParamInit and ZoneSerializeHandler supplying the properties,
        /// parameters and direct writer.
        /// </summary>
        private JsonTypeInfo<global::Ixrito.Drayage.Application.Zone> Create_Zone(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.Zone>(options, out JsonTypeInfo<global::Ixrito.Drayage.Application.Zone>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Ixrito.Drayage.Application.Zone> objectInfo = new JsonObjectInfoValues<global::Ixrito.Drayage.Application.Zone>
                {
                    // Argument positions 0..5 must match the parameter order. args[4] is cast to a
                    // nullable DateOnly, so a null value there is valid, while args[2] must hold a
                    // ZoneKind.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Ixrito.Drayage.Application.Zone((global::System.String)args[0], (global::System.String)args[1], (global::Ixrito.Drayage.Application.ZoneKind)args[2], (global::System.String)args[3], (global::System.DateOnly?)args[4], (global::System.String)args[5]),
                    PropertyMetadataInitializer = _ => ZonePropInit(options),
                    ConstructorParameterMetadataInitializer = ZoneCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Ixrito.Drayage.Application.Zone).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{typeof(global::System.String), typeof(global::System.String), typeof(global::Ixrito.Drayage.Application.ZoneKind), typeof(global::System.String), typeof(global::System.DateOnly?), typeof(global::System.String)}, null),
                    SerializeHandler = ZoneSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Ixrito.Drayage.Application.Zone>(options, objectInfo);
                // Null defers number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Tags the Zone metadata with this context whether it came from a runtime converter or
            // was built above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
