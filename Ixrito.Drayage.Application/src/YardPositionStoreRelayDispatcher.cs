using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Relay dispatcher for the drayage module's <see cref="IYardPositionStore"/> port; the seam routes invocations here on the server tier.</summary>
[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class YardPositionStoreRelayDispatcher : IRelayDispatcher
{
    /// <inheritdoc/>
    public string Module => "drayage";

    /// <inheritdoc/>
    public string Port => "IYardPositionStore";

    /// <inheritdoc/>
    public IReadOnlyCollection<string> Methods { get; } = ["ListAsync", "SaveAsync", "DeleteAsync"];

    /// <inheritdoc/>
    public bool IsStream(string method) => false;

    /// <inheritdoc/>
    public async Task<System.Text.Json.JsonElement?> InvokeAsync(IServiceProvider services, string method, System.Text.Json.JsonElement args, CancellationToken ct)
    {
        switch (method)
        {
            case "ListAsync":
            {
                var result = await Resolve(services).ListAsync(ct).ConfigureAwait(false);
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.IReadOnlyListYardPosition);
            }
            case "SaveAsync":
            {
                var position = RelayArgs.Read(args, "position", DrayageRelayJson.Default.YardPosition);
                await Resolve(services).SaveAsync(position, ct).ConfigureAwait(false);
                return null;
            }
            case "DeleteAsync":
            {
                var yardId = RelayArgs.Read(args, "yardId", DrayageRelayJson.Default.String);
                var position = RelayArgs.Read(args, "position", DrayageRelayJson.Default.String);
                await Resolve(services).DeleteAsync(yardId, position, ct).ConfigureAwait(false);
                return null;
            }
            default:
                throw new System.InvalidOperationException($"IYardPositionStore has no relayed method {method}.");
        }
    }

    /// <inheritdoc/>
    public System.Collections.Generic.IAsyncEnumerable<System.Text.Json.JsonElement> StreamAsync(IServiceProvider services, string method, System.Text.Json.JsonElement args, CancellationToken ct)
        => throw new System.InvalidOperationException($"IYardPositionStore has no relayed stream {method}.");

    /// <inheritdoc/>
    public RelayFault? Describe(Exception exception) => null;

    private static IYardPositionStore Resolve(IServiceProvider services)
        => (IYardPositionStore?)services.GetService(typeof(IYardPositionStore))
            ?? throw new InvalidOperationException("IYardPositionStore is not composed on this server.");
}
