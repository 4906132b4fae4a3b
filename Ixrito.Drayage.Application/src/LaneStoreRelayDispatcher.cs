using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.CodeDom.Compiler;
using Ixrito.Application.Relay;
namespace Ixrito.Drayage.Application;

/// <summary>
/// The relay server adapter for <see cref="ILaneStore" />.
/// </summary>
[GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class LaneStoreRelayDispatcher : IRelayDispatcher
{
    /// <inheritdoc />
    public string Module { get; } = "drayage";

    /// <inheritdoc />
    public string Port { get; } = "ILaneStore";

    private static readonly string[] __methods =
    {
        "GetAsync",
        "ListAsync",
        "SaveAsync",
        "DeleteAsync",
    };

    /// <inheritdoc />
    public IReadOnlyCollection<string> Methods => __methods;

    /// <inheritdoc />
    public bool IsStream(string method) => false;

    private static ILaneStore Resolve(IServiceProvider services) =>
        (ILaneStore?)services.GetService(typeof(ILaneStore))
        ?? throw new InvalidOperationException(
            "ILaneStore is not composed on this server.");

    private static readonly JsonTypeInfo<string> __T0 =
        RelayJsonTypes.Require<string>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<Lane> __T1 =
        RelayJsonTypes.Require<Lane>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<IReadOnlyList<Lane>> __T2 =
        RelayJsonTypes.Require<IReadOnlyList<Lane>>(DrayageRelayJson.Default);

    private static readonly JsonTypeInfo<bool> __T3 =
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
                string code = RelayArgs.Read<string>(args, "code", __T0);
                Lane result = await Resolve(services).GetAsync(code, ct)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T1);
            }

            case "ListAsync":
            {
                IReadOnlyList<Lane> result = await Resolve(services).ListAsync(ct)
                    .ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(result, __T2);
            }

            case "SaveAsync":
            {
                Lane lane = RelayArgs.Read<Lane>(args, "lane", __T1);
                bool create = RelayArgs.Read<bool>(args, "create", __T3);
                await Resolve(services).SaveAsync(lane, create, ct)
                    .ConfigureAwait(false);
                return null;
            }

            case "DeleteAsync":
            {
                string code = RelayArgs.Read<string>(args, "code", __T0);
                await Resolve(services).DeleteAsync(code, ct)
                    .ConfigureAwait(false);
                return null;
            }

            default:
                throw new InvalidOperationException(
                    "ILaneStore has no relayed method " + method + ".");
        }
    }

    /// <inheritdoc />
    public IAsyncEnumerable<JsonElement> StreamAsync(
        IServiceProvider services,
        string method,
        JsonElement args,
        CancellationToken ct) =>
        throw new InvalidOperationException(
            "ILaneStore has no relayed stream " + method + ".");

    /// <inheritdoc />
    public RelayFault? Describe(Exception exception) => null;
}
