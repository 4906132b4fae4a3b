using System.Collections.Generic;
using System.Text.Json;
using System.CodeDom.Compiler;
using Ixrito.Application.Relay;
namespace Ixrito.Drayage.Application;

/// <summary>
/// The relay server adapter for <see cref="IOrderStore" />.
/// </summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class OrderStoreRelayDispatcher : IRelayDispatcher
{
    /// <inheritdoc />
    public string Module { get; } = "drayage";

    /// <inheritdoc />
    public string Port { get; } = "IOrderStore";

    private static readonly string[] __methods =
    {
        "GetAsync",
        "ListAsync",
        "SaveAsync",
        "DeleteAsync",
        "NextReferenceAsync",
    };

    /// <inheritdoc />
    public IReadOnlyCollection<string> Methods => __methods;

    /// <inheritdoc />
    public bool IsStream(string method) => false;

    private static IOrderStore Resolve(IServiceProvider services) =>
        (IOrderStore?)services.GetService(typeof(IOrderStore))
        ?? throw new InvalidOperationException(
            "IOrderStore is not composed on this server.");

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> __T0 =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<Order> __T1 =
        RelayJsonTypes.Require<Order>(DrayageRelayJson.Default);

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<IReadOnlyList<Order>> __T2 =
        RelayJsonTypes.Require<IReadOnlyList<Order>>(DrayageRelayJson.Default);

    private static readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> __T3 =
        RelayJsonTypes.Require<bool>(DrayageRelayJson.Default);

    /// <inheritdoc />
    public async Task<JsonElement?> InvokeAsync(
        IServiceProvider services,
        string method,
        JsonElement args,
        CancellationToken ct)
    {
        switch (method)
        {
            case "GetAsync":
            {
                string reference = RelayArgs.Read<string>(args, "reference", __T0);
                Order result = await Resolve(services).GetAsync(reference, ct)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T1);
            }

            case "ListAsync":
            {
                IReadOnlyList<Order> result = await Resolve(services).ListAsync(ct)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T2);
            }

            case "SaveAsync":
            {
                Order order = RelayArgs.Read<Order>(args, "order", __T1);
                bool create = RelayArgs.Read<bool>(args, "create", __T3);
                await Resolve(services).SaveAsync(order, create, ct)
                    .ConfigureAwait(false);
                return null;
            }

            case "DeleteAsync":
            {
                string reference = RelayArgs.Read<string>(args, "reference", __T0);
                await Resolve(services).DeleteAsync(reference, ct)
                    .ConfigureAwait(false);
                return null;
            }

            case "NextReferenceAsync":
            {
                string result = await Resolve(services).NextReferenceAsync(ct)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T0);
            }

            default:
                throw new InvalidOperationException(
                    "IOrderStore has no relayed method " + method + ".");
        }
    }

    /// <inheritdoc />
    public IAsyncEnumerable<JsonElement> StreamAsync(
        IServiceProvider services,
        string method,
        JsonElement args,
        CancellationToken ct) =>
        throw new InvalidOperationException(
            "IOrderStore has no relayed stream " + method + ".");

    /// <inheritdoc />
    public RelayFault? Describe(Exception exception) => null;
}
