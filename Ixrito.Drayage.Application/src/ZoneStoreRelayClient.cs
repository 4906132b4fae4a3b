using Ixrito.Application.Relay;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Drayage.Application;

/// <summary>Relay client for <see cref="IZoneStore"/>, the seam's stand-in when drayage runs on the client tier.</summary>
[System.CodeDom.Compiler.GeneratedCode("Ixrito.Application.Relay.Generator", "1.0")]
public sealed class ZoneStoreRelayClient(RelayClient relay) : IZoneStore
{
    private readonly RelayClient relay = relay ?? throw new ArgumentNullException(nameof(relay));

    async Task<IReadOnlyList<Zone>> IZoneStore.ListAsync(CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IZoneStore", "ListAsync",
            RelayArgs.None,
            DrayageRelayJson.Default.IReadOnlyListZone,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task<Zone?> IZoneStore.GetAsync(string id, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IZoneStore", "GetAsync",
            new RelayArgs().Add("id", id, DrayageRelayJson.Default.String).Build(),
            DrayageRelayJson.Default.Zone,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task IZoneStore.SaveAsync(Zone zone, bool create, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IZoneStore", "SaveAsync",
            new RelayArgs().Add("zone", zone, DrayageRelayJson.Default.Zone).Add("create", create, DrayageRelayJson.Default.Boolean).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task IZoneStore.DeleteAsync(string id, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IZoneStore", "DeleteAsync",
            new RelayArgs().Add("id", id, DrayageRelayJson.Default.String).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task<string> IZoneStore.NextReferenceAsync(CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IZoneStore", "NextReferenceAsync",
            RelayArgs.None,
            DrayageRelayJson.Default.String,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task<IReadOnlyList<ZoneMembership>> IZoneStore.MembershipsAsync(CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IZoneStore", "MembershipsAsync",
            RelayArgs.None,
            DrayageRelayJson.Default.IReadOnlyListZoneMembership,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task IZoneStore.AddMembershipAsync(ZoneMembership membership, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IZoneStore", "AddMembershipAsync",
            new RelayArgs().Add("membership", membership, DrayageRelayJson.Default.ZoneMembership).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task IZoneStore.CloseMembershipAsync(string zoneId, string postalCode, DateOnly on, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "IZoneStore", "CloseMembershipAsync",
            new RelayArgs()
                .Add("zoneId", zoneId, DrayageRelayJson.Default.String)
                .Add("postalCode", postalCode, DrayageRelayJson.Default.String)
                .Add("on", on, DrayageRelayJson.Default.DateOnly).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);
}
