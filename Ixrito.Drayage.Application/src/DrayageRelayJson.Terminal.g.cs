namespace Ixrito.Drayage.Application {
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Appointment))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Booking))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.BookingContainer))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.CatalogueTerminalPage))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Charge))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.ChargeOwnerKind))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.CityPostalCode))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Container))]
    [JsonSerializable(typeof(Ixrito.Application.GeoBounds))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.DrayageDriver))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.EquipmentUnit))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<string>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyDictionary<string, Ixrito.Drayage.Application.CityLocation>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Appointment>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Booking>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.BookingContainer>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.CatalogueTerminal>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Charge>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.CityLocation>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.CityPostalCode>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Container>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.DrayageDriver>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.EquipmentUnit>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.HazmatRoute>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.IsoCountry>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Lane>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.LineTerminal>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.LocodeEntry>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.LowBridge>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Order>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Place>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.PostalCity>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Quote>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.QuoteContainer>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.RailCrossing>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Rate>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.ServiceAreaCity>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.ServiceAreaCounty>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.ServiceAreaMarket>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.ServiceAreaRule>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.ShippingLine>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Tariff>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Terminal>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Trip>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.TruckNetworkSegment>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.TruckParking>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.WeighStation>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Yard>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.YardPosition>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.Zone>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Ixrito.Drayage.Application.ZoneMembership>))]
    [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<string>))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Lane))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.LineTerminal))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.LocodeEntry))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.LocodePage))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.LocodeQuery))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Order))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Place))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Quote))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.QuoteContainer))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Rate))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.ServiceAreaRule))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.ShippingLine))]
    [JsonSerializable(typeof(System.DateOnly))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Tariff))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Terminal))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Trip))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Yard))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.YardPosition))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.Zone))]
    [JsonSerializable(typeof(Ixrito.Drayage.Application.ZoneMembership))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(double))]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(string))]
    [JsonSourceGenerationOptions(PropertyNamingPolicy=JsonKnownNamingPolicy.CamelCase)]
    public sealed partial class DrayageRelayJson : JsonSerializerContext, IJsonTypeInfoResolver {
        
        private JsonTypeInfo<Ixrito.Drayage.Application.Terminal> Create_Terminal(JsonSerializerOptions options) {
            JsonTypeInfo<Ixrito.Drayage.Application.Terminal> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<Ixrito.Drayage.Application.Terminal>(options, out jsonTypeInfo)) {
                JsonObjectInfoValues<Ixrito.Drayage.Application.Terminal> objectInfo = new JsonObjectInfoValues<Ixrito.Drayage.Application.Terminal> {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (Args) => new Ixrito.Drayage.Application.Terminal(((string)(Args[0])), ((string)(Args[1])), ((string)(Args[2])), ((string)(Args[3])), ((Ixrito.Drayage.Application.TerminalKind)(Args[4])), ((string)(Args[5])), ((string)(Args[6])), ((string)(Args[7])), ((string)(Args[8])), ((bool?)(Args[9])), ((string)(Args[10])), ((string)(Args[11])), ((string)(Args[12])), ((string)(Args[13])), ((string)(Args[14])), ((double?)(Args[15])), ((double?)(Args[16]))),
                    PropertyMetadataInitializer = (_) => TerminalPropInit(options),
                    ConstructorParameterMetadataInitializer = TerminalCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(Ixrito.Drayage.Application.Terminal).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(Ixrito.Drayage.Application.TerminalKind), typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool?), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(double?), typeof(double?) }, null),
                    SerializeHandler = TerminalSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Ixrito.Drayage.Application.Terminal>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
