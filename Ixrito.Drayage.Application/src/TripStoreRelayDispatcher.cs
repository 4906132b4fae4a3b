using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Relay dispatcher for the drayage module's <see cref="ITripStore"/> port; the seam routes invocations here on the server tier.</summary>
[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class TripStoreRelayDispatcher : IRelayDispatcher
{
    /// <inheritdoc/>
    public string Module => "drayage";

    /// <inheritdoc/>
    public string Port => "ITripStore";

    /// <inheritdoc/>
    public IReadOnlyCollection<string> Methods { get; } = ["ListAsync", "ForOrderAsync", "SaveAsync", "NextReferenceAsync", "DeleteAsync"];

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
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.IReadOnlyListTrip);
            }
            case "ForOrderAsync":
            {
                var orderRef = RelayArgs.Read(args, "orderRef", DrayageRelayJson.Default.String);
                var result = await Resolve(services).ForOrderAsync(orderRef, ct).ConfigureAwait(false);
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.IReadOnlyListTrip);
            }
            case "SaveAsync":
            {
                var trip = RelayArgs.Read(args, "trip", DrayageRelayJson.Default.Trip);
                var create = RelayArgs.Read(args, "create", DrayageRelayJson.Default.Boolean);
                await Resolve(services).SaveAsync(trip, create, ct).ConfigureAwait(false);
                return null;
            }
            case "NextReferenceAsync":
            {
                var result = await Resolve(services).NextReferenceAsync(ct).ConfigureAwait(false);
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.String);
            }
            case "DeleteAsync":
            {
                var reference = RelayArgs.Read(args, "reference", DrayageRelayJson.Default.String);
                await Resolve(services).DeleteAsync(reference, ct).ConfigureAwait(false);
                return null;
            }
            default:
                throw new System.InvalidOperationException($"ITripStore has no relayed method {method}.");
        }
    }

    /// <inheritdoc/>
    public System.Collections.Generic.IAsyncEnumerable<System.Text.Json.JsonElement> StreamAsync(IServiceProvider services, string method, System.Text.Json.JsonElement args, CancellationToken ct)
        => throw new System.InvalidOperationException($"ITripStore has no relayed stream {method}.");

    /// <inheritdoc/>
    public RelayFault? Describe(Exception exception) => null;

    private static ITripStore Resolve(IServiceProvider services)
        => (ITripStore?)services.GetService(typeof(ITripStore))
            ?? throw new InvalidOperationException("ITripStore is not composed on this server.");
}
