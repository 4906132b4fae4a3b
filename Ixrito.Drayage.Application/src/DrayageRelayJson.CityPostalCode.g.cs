#pragma warning disable CS0169
#pragma warning disable CS1591
#pragma warning disable CS0612
#pragma warning disable CS0618
#pragma warning disable IL2026

namespace Ixrito.Drayage.Application
{
    public sealed partial class DrayageRelayJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CityPostalCodeCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Country",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "PostalCode",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "City",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "CityLsad",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = default(string),
                IsNullable = true,
            },
            new()
            {
                Name = "PlaceGeoid",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = default(string),
                IsNullable = true,
            },
            new()
            {
                Name = "IsCdp",
                ParameterType = typeof(bool?),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = default(bool?),
                IsNullable = true,
            },
            new()
            {
                Name = "Method",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
            new()
            {
                Name = "OverlapPct",
                ParameterType = typeof(double?),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = default(double?),
                IsNullable = true,
            },
            new()
            {
                Name = "Edition",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.Container> Container
        {
            get => _Container ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.Container>)Options.GetTypeInfo(typeof(global::Ixrito.Drayage.Application.Container));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.Container> Create_Container(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ixrito.Drayage.Application.Container>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Ixrito.Drayage.Application.Container> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Ixrito.Drayage.Application.Container> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Ixrito.Drayage.Application.Container((string)args[0], (string)args[1], (string)args[2], (string)args[3], (string)args[4], (string)args[5], (global::System.DateOnly?)args[6], (decimal)args[7], (string)args[8], (string)args[9], (global::Ixrito.Drayage.Application.ContainerStatus)args[10], (global::System.DateTimeOffset?)args[11], (global::Ixrito.Drayage.Application.ContainerStatus?)args[12], (global::System.DateOnly?)args[13], (global::System.DateOnly?)args[14]),
                    PropertyMetadataInitializer = _ => ContainerPropInit(options),
                    ConstructorParameterMetadataInitializer = ContainerCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Ixrito.Drayage.Application.Container).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::System.DateOnly?), typeof(decimal), typeof(string), typeof(string), typeof(global::Ixrito.Drayage.Application.ContainerStatus), typeof(global::System.DateTimeOffset?), typeof(global::Ixrito.Drayage.Application.ContainerStatus?), typeof(global::System.DateOnly?), typeof(global::System.DateOnly?)], null),
                    SerializeHandler = ContainerSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Ixrito.Drayage.Application.Container>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
