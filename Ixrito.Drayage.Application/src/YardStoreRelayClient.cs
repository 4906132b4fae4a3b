using Ixrito.Application.Relay;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Drayage.Application;

/// <summary>Relay client for <see cref="IYardStore"/>, the seam's stand-in when drayage runs on the client tier.</summary>
[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class YardStoreRelayClient(RelayClient relay) : IYardStore
{
    private readonly RelayClient relay = relay ?? throw new ArgumentNullException(nameof(relay));

    async Task<IReadOnlyList<Yard>> IYardStore.ListAsync(CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IYardStore", "ListAsync",
            RelayArgs.None,
            DrayageRelayJson.Default.IReadOnlyListYard,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task IYardStore.SaveAsync(Yard yard, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IYardStore", "SaveAsync",
            new RelayArgs().Add("yard", yard, DrayageRelayJson.Default.Yard).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task IYardStore.DeleteAsync(string id, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IYardStore", "DeleteAsync",
            new RelayArgs().Add("id", id, DrayageRelayJson.Default.String).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task<string> IYardStore.NextReferenceAsync(CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IYardStore", "NextReferenceAsync",
            RelayArgs.None,
            DrayageRelayJson.Default.String,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);
}
