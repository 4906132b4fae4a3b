/*
 * Handles relayed calls for the zone store port on the server. It resolves the store from the
 * service provider and reads each argument from the JSON argument object by the key the client
 * wrote. It then calls the matching store method and serializes any result back to a JSON element.
 * Methods with no result return null instead of an element, no method streams, and Describe maps
 * no exception to a relay fault.
 */
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Relay dispatcher for the drayage module's <see cref="IZoneStore"/> port; the seam routes invocations here on the server tier.</summary>
public sealed class ZoneStoreRelayDispatcher : IRelayDispatcher
{
    /// <inheritdoc/>
    public string Module => "drayage";

    /// <inheritdoc/>
    public string Port => "IZoneStore";

    /// <inheritdoc/>
    public IReadOnlyCollection<string> Methods { get; } = ["ListAsync", "GetAsync", "SaveAsync", "DeleteAsync", "NextReferenceAsync", "MembershipsAsync", "AddMembershipAsync", "CloseMembershipAsync"];

    /// <inheritdoc/>
    public bool IsStream(string method) => false;

    /// <inheritdoc/>
    public async Task<System.Text.Json.JsonElement?> InvokeAsync(IServiceProvider services, string method, System.Text.Json.JsonElement args, CancellationToken ct)
    {
        // The store is resolved before the method name is checked. With no store registered, even
        // an unknown method name fails with the "not composed" error rather than the "no relayed
        // method" one.
        var service = Resolve(services);
        switch (method)
        {
            // Cases match the names listed in Methods; a name added there without a case here
            // falls to the default and throws.
            case "ListAsync":
            {
                var result = await service.ListAsync(ct).ConfigureAwait(false);
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.IReadOnlyListZone);
            }
            case "GetAsync":
            {
                var id = RelayArgs.Read(args, "id", DrayageRelayJson.Default.String);
                var result = await service.GetAsync(id, ct).ConfigureAwait(false);
                // GetAsync returns null for a missing zone, and that null serializes to a JSON
                // null element rather than a null return, which keeps it distinct from no-result
                // cases such as SaveAsync.
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.Zone);
            }
            case "SaveAsync":
            {
                var zone = RelayArgs.Read(args, "zone", DrayageRelayJson.Default.Zone);
                // The create flag is read separately and passed on unchanged, so the store decides
                // how a new zone differs from an update.
                var create = RelayArgs.Read(args, "create", DrayageRelayJson.Default.Boolean);
                await service.SaveAsync(zone, create, ct).ConfigureAwait(false);
                return null;
            }
            case "DeleteAsync":
            {
                var id = RelayArgs.Read(args, "id", DrayageRelayJson.Default.String);
                await service.DeleteAsync(id, ct).ConfigureAwait(false);
                return null;
            }
            case "NextReferenceAsync":
            {
                var result = await service.NextReferenceAsync(ct).ConfigureAwait(false);
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.String);
            }
            case "MembershipsAsync":
            {
                var result = await service.MembershipsAsync(ct).ConfigureAwait(false);
                return System.Text.Json.JsonSerializer.SerializeToElement(result, DrayageRelayJson.Default.IReadOnlyListZoneMembership);
            }
            case "AddMembershipAsync":
            {
                var membership = RelayArgs.Read(args, "membership", DrayageRelayJson.Default.ZoneMembership);
                await service.AddMembershipAsync(membership, ct).ConfigureAwait(false);
                return null;
            }
            case "CloseMembershipAsync":
            {
                var zoneId = RelayArgs.Read(args, "zoneId", DrayageRelayJson.Default.String);
                var postalCode = RelayArgs.Read(args, "postalCode", DrayageRelayJson.Default.String);
                // The closing date is read with the DateOnly metadata, the same metadata the
                // client uses to write the "on" key.
                var on = RelayArgs.Read(args, "on", DrayageRelayJson.Default.DateOnly);
                await service.CloseMembershipAsync(zoneId, postalCode, on, ct).ConfigureAwait(false);
                return null;
            }
            default:
                throw new System.InvalidOperationException($"IZoneStore has no relayed method {method}.");
        }
    }

    /// <inheritdoc/>
    public System.Collections.Generic.IAsyncEnumerable<System.Text.Json.JsonElement> StreamAsync(IServiceProvider services, string method, System.Text.Json.JsonElement args, CancellationToken ct)
        => throw new System.InvalidOperationException($"IZoneStore has no relayed stream {method}.");

    /// <inheritdoc/>
    public RelayFault? Describe(Exception exception) => null;

    /// <summary>
    /// Looks the port up in the given provider on each call and throws if none is registered.
    /// </summary>
    private static IZoneStore Resolve(IServiceProvider services)
        => (IZoneStore?)services.GetService(typeof(IZoneStore))
            ?? throw new InvalidOperationException("IZoneStore is not composed on this server.");
}
