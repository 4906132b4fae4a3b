using Ixrito.Application.Relay;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Drayage.Application;

/// <summary>Relay client for <see cref="IYardPositionStore"/>, the seam's stand-in when drayage runs on the client tier.</summary>
[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class YardPositionStoreRelayClient(RelayClient relay) : IYardPositionStore
{
    private readonly RelayClient relay = relay ?? throw new ArgumentNullException(nameof(relay));

    async Task<IReadOnlyList<YardPosition>> IYardPositionStore.ListAsync(CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IYardPositionStore", "ListAsync",
            RelayArgs.None,
            DrayageRelayJson.Default.IReadOnlyListYardPosition,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task IYardPositionStore.SaveAsync(YardPosition position, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IYardPositionStore", "SaveAsync",
            new RelayArgs().Add("position", position, DrayageRelayJson.Default.YardPosition).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task IYardPositionStore.DeleteAsync(string yardId, string position, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IYardPositionStore", "DeleteAsync",
            new RelayArgs()
                .Add("yardId", yardId, DrayageRelayJson.Default.String)
                .Add("position", position, DrayageRelayJson.Default.String).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);
}
