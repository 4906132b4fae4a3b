/*
 * Implements the trip store port by forwarding each call over the relay to the "drayage" module's
 * "ITripStore" port. Each call names its method by string and packs its arguments under string
 * keys, and the server-side dispatcher matches those same names, so renaming either side breaks
 * the call.
 */
using Ixrito.Application.Relay;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Drayage.Application;

/// <summary>Relay client for <see cref="ITripStore"/>, the seam's stand-in when drayage runs on the client tier.</summary>
public sealed class TripStoreRelayClient(RelayClient relay) : ITripStore
{
    /// <summary>
    /// Sends no arguments and reads the reply as a list of trips through the module's JSON type
    /// metadata.
    /// </summary>
    async Task<IReadOnlyList<Trip>> ITripStore.ListAsync(CancellationToken ct)
        => await relay.InvokeAsync("drayage", "ITripStore", "ListAsync",
            RelayArgs.None,
            DrayageRelayJson.Default.IReadOnlyListTrip,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task<IReadOnlyList<Trip>> ITripStore.ForOrderAsync(string orderRef, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "ITripStore", "ForOrderAsync",
            new RelayArgs().Add("orderRef", orderRef, DrayageRelayJson.Default.String).Build(),
            DrayageRelayJson.Default.IReadOnlyListTrip,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    /// <summary>
    /// The create flag travels as its own Boolean argument beside the trip, and with no result type
    /// only completion is awaited.
    /// </summary>
    async Task ITripStore.SaveAsync(Trip trip, bool create, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "ITripStore", "SaveAsync",
            new RelayArgs().Add("trip", trip, DrayageRelayJson.Default.Trip).Add("create", create, DrayageRelayJson.Default.Boolean).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    /// <summary>
    /// The fault mapper returns null for every fault type, here as in each method of this class.
    /// </summary>
    async Task<string> ITripStore.NextReferenceAsync(CancellationToken ct)
        => await relay.InvokeAsync("drayage", "ITripStore", "NextReferenceAsync",
            RelayArgs.None,
            DrayageRelayJson.Default.String,
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);

    async Task ITripStore.DeleteAsync(string reference, CancellationToken ct)
        => await relay.InvokeAsync("drayage", "ITripStore", "DeleteAsync",
            new RelayArgs().Add("reference", reference, DrayageRelayJson.Default.String).Build(),
            fault => fault.Type switch { _ => null }, ct).ConfigureAwait(false);
}
