/*
 * Builds the System.Text.Json metadata that lets this serializer context read and write Booking.
 * If the options already carry a custom converter for Booking, that converter's type info is used.
 * Otherwise the metadata is assembled here: Booking is built through its 13-argument constructor,
 * and property and parameter metadata come from BookingPropInit and BookingCtorParamInit. Writing
 * goes through BookingSerializeHandler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Drayage.Application
{
    public sealed partial class DrayageRelayJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<Booking> Create_Booking(JsonSerializerOptions options)
        {
            // A converter registered at runtime takes precedence, and the object metadata below is
            // then skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Booking>(options, out JsonTypeInfo<Booking> jsonTypeInfo))
            {
                // ObjectCreator is null, so reading must use the parameterized constructor. The
                // args indices 0 to 12 and the Type array used to look that constructor up must
                // both follow its parameter order exactly.
                JsonObjectInfoValues<Booking> objectInfo = new JsonObjectInfoValues<Booking>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Ixrito.Drayage.Application.Booking(
                        (string)args[0],
                        (string)args[1],
                        (string)args[2],
                        (string)args[3],
                        (global::Ixrito.Drayage.Application.InvoiceWhen)args[4],
                        (string)args[5],
                        (string)args[6],
                        (string)args[7],
                        (string)args[8],
                        (global::System.Nullable<global::System.DateOnly>)args[9],
                        (global::Ixrito.Drayage.Application.BookingStatus)args[10],
                        (global::System.Nullable<global::System.DateTimeOffset>)args[11],
                        (global::System.Collections.Generic.IReadOnlyList<global::Ixrito.Drayage.Application.RecordParty>)args[12]),
                    PropertyMetadataInitializer = _ => BookingPropInit(options),
                    ConstructorParameterMetadataInitializer = BookingCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(Booking).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(InvoiceWhen), typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::System.Nullable<global::System.DateOnly>), typeof(BookingStatus), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Collections.Generic.IReadOnlyList<RecordParty>) }, null),
                    SerializeHandler = BookingSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Booking>(options, objectInfo);
                // Null defers number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths, so the returned info reports this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
