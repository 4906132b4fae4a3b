/*
 * Describes the thirteen public properties of Trip to System.Text.Json and writes a Trip straight
 * to a Utf8JsonWriter, as part of the DrayageRelayJson serializer context. TripPropInit builds one
 * JsonPropertyInfo per property from the options it receives: each has a typed getter, and eleven
 * have a setter that throws because the properties are init-only. It also marks which reference
 * properties may not hold null. TripSerializeHandler emits those same properties in the same fixed
 * order, passing both TripEnd values to TripEndSerializeHandler and enum, date and time values to
 * the context's type infos. Nullable annotations are off in this file, so the nullability of each
 * property is stated through the explicit flags instead.
 */
#nullable disable
using Ixrito.Drayage.Application;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Drayage.Application
{
    public sealed partial class DrayageRelayJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property metadata that the serializer uses for Trip whenever it takes the
        /// metadata path rather than the fast writer below. Each entry pairs a
        /// JsonPropertyInfoValues description with CreatePropertyInfo, which binds it to these
        /// options. The array index decides the order in which properties are handled.
        /// </summary>
        private static JsonPropertyInfo[] TripPropInit(JsonSerializerOptions options)
        {
            // Thirteen slots, one per Trip property, filled as indexes 0 to 12. Adding a property
            // to Trip means growing this size and adding one more block.
            var properties = new JsonPropertyInfo[13];

            // Converter is null, so the converter for string is taken from the options. The setter
            // throws because Ref is init-only, so a Trip cannot be filled through this metadata
            // after construction. AttributeProviderFactory looks the property up by reflection
            // only when attributes are requested.
            var info0 = new JsonPropertyInfoValues<System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).Ref,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ref",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("Ref", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.String), System.Array.Empty<System.Type>(), null)
            };
            // Binds the description to the options passed in, so naming policy and converters from
            // those options apply to this property.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<System.String>(options, info0);
            // Both flags false mark Ref as non-nullable. When the options enable
            // nullable-annotation checking, writing or reading a null Ref raises an error instead
            // of passing null through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Same shape as Ref. OrderRef is read with a direct cast of the boxed object to Trip,
            // so the getter assumes it is only ever handed a Trip.
            var info1 = new JsonPropertyInfoValues<System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).OrderRef,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OrderRef",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("OrderRef", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.String), System.Array.Empty<System.Type>(), null)
            };
            // OrderRef gets the same non-nullable flags as Ref.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Seq is an Int32. A value type cannot be null, so no nullability flags follow.
            // NumberHandling is null, so the options decide whether it may be read from or written
            // as a string.
            var info2 = new JsonPropertyInfoValues<System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).Seq,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Seq",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("Seq", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.Int32), System.Array.Empty<System.Type>(), null)
            };
            // Registered with the Int32 converter resolved from the options.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<System.Int32>(options, info2);

            // Type is a TripType value. With Converter null, how it is written, as number or name,
            // depends on the converter the options supply for that type.
            var info3 = new JsonPropertyInfoValues<Ixrito.Drayage.Application.TripType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).Type,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("Type", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(Ixrito.Drayage.Application.TripType), System.Array.Empty<System.Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<Ixrito.Drayage.Application.TripType>(options, info3);

            // From is a TripEnd object and is described by its own metadata elsewhere in the
            // context.
            var info4 = new JsonPropertyInfoValues<Ixrito.Drayage.Application.TripEnd>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).From,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "From",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("From", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(Ixrito.Drayage.Application.TripEnd), System.Array.Empty<System.Type>(), null)
            };
            // From is marked non-nullable in both directions, like Ref.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<Ixrito.Drayage.Application.TripEnd>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            // To mirrors From, with the same type and flags.
            var info5 = new JsonPropertyInfoValues<Ixrito.Drayage.Application.TripEnd>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).To,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "To",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("To", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(Ixrito.Drayage.Application.TripEnd), System.Array.Empty<System.Type>(), null)
            };
            // Entry 5 is registered with the same TripEnd converter that entry 4 uses.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<Ixrito.Drayage.Application.TripEnd>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            // Date is Nullable<DateOnly>, so JSON null maps to a missing date rather than an
            // error. For that reason it needs no nullability flags.
            var info6 = new JsonPropertyInfoValues<System.Nullable<System.DateOnly>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).Date,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Date",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("Date", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.Nullable<System.DateOnly>), System.Array.Empty<System.Type>(), null)
            };
            // Registered with the converter for nullable DateOnly resolved from the options.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<System.Nullable<System.DateOnly>>(options, info6);

            // Start and End share the Nullable<TimeOnly> type and are described identically apart
            // from the name and getter.
            var info7 = new JsonPropertyInfoValues<System.Nullable<System.TimeOnly>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).Start,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Start",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("Start", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.Nullable<System.TimeOnly>), System.Array.Empty<System.Type>(), null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<System.Nullable<System.TimeOnly>>(options, info7);

            // End mirrors Start.
            var info8 = new JsonPropertyInfoValues<System.Nullable<System.TimeOnly>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).End,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "End",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("End", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.Nullable<System.TimeOnly>), System.Array.Empty<System.Type>(), null)
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<System.Nullable<System.TimeOnly>>(options, info8);

            // DriverId is a string, but unlike Ref no nullability flags are set after it. It
            // therefore keeps the default that allows null, which suits a trip that may have no
            // driver yet.
            var info9 = new JsonPropertyInfoValues<System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).DriverId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DriverId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("DriverId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.String), System.Array.Empty<System.Type>(), null)
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<System.String>(options, info9);

            // Status is a TripStatus value, handled like Type.
            var info10 = new JsonPropertyInfoValues<Ixrito.Drayage.Application.TripStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).Status,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("Status", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(Ixrito.Drayage.Application.TripStatus), System.Array.Empty<System.Type>(), null)
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<Ixrito.Drayage.Application.TripStatus>(options, info10);

            // Setter is null because NeedsDriver has a getter only. The property is written out
            // but is never read back into a Trip.
            var info11 = new JsonPropertyInfoValues<System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).NeedsDriver,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NeedsDriver",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("NeedsDriver", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.Boolean), System.Array.Empty<System.Type>(), null)
            };
            // Registered read-only. During deserialization a NeedsDriver value in the input has no
            // setter to receive it.
            properties[11] = JsonMetadataServices.CreatePropertyInfo<System.Boolean>(options, info11);

            // Window is also get-only, with a null Setter, so it appears only on output.
            var info12 = new JsonPropertyInfoValues<System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Ixrito.Drayage.Application.Trip),
                Converter = null,
                Getter = static obj => ((Ixrito.Drayage.Application.Trip)obj).Window,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Window",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Ixrito.Drayage.Application.Trip).GetProperty("Window", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.String), System.Array.Empty<System.Type>(), null)
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo<System.String>(options, info12);
            // Only the get side is marked non-nullable. Window has no setter, so there is no set
            // direction to constrain.
            properties[12].IsGetNullable = false;

            // The finished array belongs to the caller, which attaches it to Trip's type info.
            return properties;
        }

        /// <summary>
        /// Writes one Trip as a JSON object without going through per-property metadata, using the
        /// context's PropName_ fields as property names. The order of the properties in the output
        /// matches the order of these calls.
        /// </summary>
        private void TripSerializeHandler(Utf8JsonWriter writer, Ixrito.Drayage.Application.Trip value)
        {
            // A null Trip becomes a JSON null literal rather than an empty object. The early
            // return skips WriteEndObject so that no object is left unbalanced.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every property from here on is written whatever its value, including nulls, because
            // no ignore condition is checked on this path.
            writer.WriteStartObject();
            // WriteString writes a JSON null when the string is null. A null Ref therefore comes
            // out as null here, even though the metadata above marks it non-nullable.
            writer.WriteString(PropName_ref, value.Ref);
            writer.WriteString(PropName_orderRef, value.OrderRef);
            // Seq is written as a plain JSON number regardless of any number-handling options.
            writer.WriteNumber(PropName_seq, value.Seq);
            writer.WritePropertyName(PropName_type);
            // The property name is written first, then the value goes through the TripType type
            // info. That lets the context's configured enum converter decide the output format.
            JsonSerializer.Serialize(writer, value.Type, TripType);
            writer.WritePropertyName(PropName_from);
            // TripEndSerializeHandler writes only the value, so the property name must already be
            // on the writer. Swapping these two calls would produce invalid JSON.
            TripEndSerializeHandler(writer, value.From);
            writer.WritePropertyName(PropName_to);
            TripEndSerializeHandler(writer, value.To);
            writer.WritePropertyName(PropName_date);
            // The nullable type info writes a null literal when Date has no value, so the "date"
            // property is always present in the output.
            JsonSerializer.Serialize(writer, value.Date, NullableDateOnly);
            writer.WritePropertyName(PropName_start);
            JsonSerializer.Serialize(writer, value.Start, NullableTimeOnly);
            writer.WritePropertyName(PropName_end);
            // End goes through the same NullableTimeOnly type info as Start.
            JsonSerializer.Serialize(writer, value.End, NullableTimeOnly);
            // A null DriverId is written as a JSON null, consistent with its nullable metadata.
            writer.WriteString(PropName_driverId, value.DriverId);
            writer.WritePropertyName(PropName_status);
            // Status uses the TripStatus type info, the same way Type uses TripType.
            JsonSerializer.Serialize(writer, value.Status, TripStatus);
            // NeedsDriver is read from the getter at write time, so the output reflects Trip's
            // current state.
            writer.WriteBoolean(PropName_needsDriver, value.NeedsDriver);
            writer.WriteString(PropName_window, value.Window);
            // Closes the object opened after the null check, which balances the writer's depth for
            // this Trip.
            writer.WriteEndObject();
        }
    }
}
