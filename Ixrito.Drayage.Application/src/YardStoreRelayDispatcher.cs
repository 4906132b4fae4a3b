using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Relay dispatcher for the drayage module's <see cref="IYardStore"/> port; the seam routes invocations here on the server tier.</summary>
[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class YardStoreRelayDispatcher : IRelayDispatcher
{
    /// <inheritdoc/>
    public string Module => "drayage";

    /// <inheritdoc/>
    public string Port => "IYardStore";

    /// <inheritdoc/>
    public IReadOnlyCollection<string> Methods { get; } = ["ListAsync", "SaveAsync", "DeleteAsync", "NextReferenceAsync"];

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
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.IReadOnlyListYard);
            }
            case "SaveAsync":
            {
                var yard = RelayArgs.Read(args, "yard", DrayageRelayJson.Default.Yard);
                await Resolve(services).SaveAsync(yard, ct).ConfigureAwait(false);
                return null;
            }
            case "DeleteAsync":
            {
                var id = RelayArgs.Read(args, "id", DrayageRelayJson.Default.String);
                await Resolve(services).DeleteAsync(id, ct).ConfigureAwait(false);
                return null;
            }
            case "NextReferenceAsync":
            {
                var result = await Resolve(services).NextReferenceAsync(ct).ConfigureAwait(false);
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.String);
            }
            default:
                throw new System.InvalidOperationException($"IYardStore has no relayed method {method}.");
        }
    }

    /// <inheritdoc/>
    public System.Collections.Generic.IAsyncEnumerable<System.Text.Json.JsonElement> StreamAsync(IServiceProvider services, string method, System.Text.Json.JsonElement args, CancellationToken ct)
        => throw new System.InvalidOperationException($"IYardStore has no relayed stream {method}.");

    /// <inheritdoc/>
    public RelayFault? Describe(Exception exception) => null;

    private static IYardStore Resolve(IServiceProvider services)
        => (IYardStore?)services.GetService(typeof(IYardStore))
            ?? throw new InvalidOperationException("IYardStore is not composed on this server.");
}
